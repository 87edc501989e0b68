/*
 * Provides a dialog for editing one host's SNMP settings (version, community, timeout) and a list
 * of up to 10 OIDs, which can be typed in, edited or picked from a parsed MIB file. It can also
 * run a single GET against the selected OID, or a walk whose output streams into the main window's
 * SNMP panel rather than this dialog. The walk runs in a static method that only touches the main
 * window, so it keeps running and reporting after this dialog closes. A caller passes the existing
 * settings to the constructor and reads Config and Oids back after a true DialogResult.
 */
using Microsoft.Win32;

using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading.Tasks;

using System.Windows;

using System.Windows.Controls;

using System.Windows.Input;



namespace NORROMEX

{

    public partial class SnmpSettingsWindow : Window

    {

        /// <summary>
        /// Target address for every GET and walk, and the key under which the SNMP panel groups
        /// that host's output.
        /// </summary>
        public string HostIP { get; set; }

        /// <summary>
        /// Holds the constructor's instance until Save_Click replaces it with a fresh object built
        /// from the form fields.
        /// </summary>
        public SnmpConfig Config { get; private set; } = new SnmpConfig();

        /// <summary>
        /// Add paths refuse to grow this past 10 entries; it is shown directly as the list box's
        /// ItemsSource.
        /// </summary>
        public List<SnmpOid> Oids { get; private set; } = new List<SnmpOid>();



        /// <summary>
        /// Without existingConfig the form keeps its XAML defaults and Config stays a new default
        /// object.
        /// </summary>
        public SnmpSettingsWindow(string ip, SnmpConfig existingConfig = null, List<SnmpOid> existingOids = null)

        {

            InitializeComponent();

            HostIP = ip;

            Title = $"SNMP Settings - {ip}";



            if (existingConfig != null)

            {

                // Index 0 maps to V1 and any other version to index 1, matching the reverse
                // mapping in GetConfigFromUI.
                VersionCombo.SelectedIndex = existingConfig.Version == SnmpVersion.V1 ? 0 : 1;

                CommunityText.Text = existingConfig.Community;

                TimeoutText.Text = existingConfig.Timeout.ToString();

                Config = existingConfig;

            }



            if (existingOids != null)

            {

                // The list is new but its SnmpOid items are the caller's own objects, so
                // EditSelectedOid changes them in place while adds and removes touch only this
                // copy.
                Oids = new List<SnmpOid>(existingOids);

                OidListBox.ItemsSource = Oids;

            }

        }



        private void AddOid_Click(object sender, RoutedEventArgs e)

        {

            if (Oids.Count >= 10)

            {

                MessageBox.Show("Maximum 10 OIDs allowed.", "Limit", MessageBoxButton.OK, MessageBoxImage.Information);

                return;

            }



            var dialog = new SnmpOidDialog { Owner = this };

            if (dialog.ShowDialog() == true)

            {

                Oids.Add(new SnmpOid { Name = dialog.OidName, Oid = dialog.OidValue });

                // List<T> raises no change notifications, so the source is cleared and reassigned
                // to make the ListBox re-read the items; the same pair appears after every change
                // below.
                OidListBox.ItemsSource = null;

                OidListBox.ItemsSource = Oids;

            }

        }



        private void RemoveOid_Click(object sender, RoutedEventArgs e)

        {

            if (OidListBox.SelectedItem is SnmpOid oid)

            {

                Oids.Remove(oid);

                OidListBox.ItemsSource = null;

                OidListBox.ItemsSource = Oids;

            }

        }



        private void EditOid_Click(object sender, RoutedEventArgs e)

        {

            EditSelectedOid();

        }



        private void OidListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)

        {

            EditSelectedOid();

        }



        /// <summary>
        /// Shared by the Edit button and double-click; does nothing when no OID is selected.
        /// </summary>
        private void EditSelectedOid()

        {

            if (OidListBox.SelectedItem is not SnmpOid oid)

                return;



            var dialog = new SnmpOidDialog { Owner = this };

            dialog.NameText.Text = oid.Name;

            dialog.OidText.Text = oid.Oid;



            if (dialog.ShowDialog() == true)

            {

                oid.Name = dialog.OidName;

                oid.Oid = dialog.OidValue;

                // Scalar status is inferred from the suffix: "1.3.6.1.2.1.1.5.0" becomes scalar,
                // "1.3.6.1.2.1.2.2" does not.
                oid.IsScalar = dialog.OidValue.EndsWith(".0");

                OidListBox.ItemsSource = null;

                OidListBox.ItemsSource = Oids;

            }

        }



        private void LoadMyFile_Click(object sender, RoutedEventArgs e)

        {

            var dialog = new OpenFileDialog

            {

                Filter = "MIB Files (*.my;*.mib;*.txt)|*.my;*.mib;*.txt|All Files (*.*)|*.*",

                Title = "Select MIB file"

            };



            if (dialog.ShowDialog() == true)

            {

                try

                {

                    var parser = new MibParser();

                    var entries = parser.Parse(dialog.FileName);



                    // Only OBJECT-TYPE entries with a resolved numeric OID can be queried; if none
                    // exist the selector is never opened.
                    var objectTypes = entries.Values.Where(o => o.IsObjectType && !string.IsNullOrEmpty(o.FullOid)).ToList();

                    if (objectTypes.Count == 0)

                    {

                        MessageBox.Show("No queryable OBJECT-TYPE entries found in MIB file.",

                            "Parse Error", MessageBoxButton.OK, MessageBoxImage.Warning);

                        return;

                    }



                    // Save JSON first — before dialog can be cancelled

                    try

                    {

                        // The JSON goes beside the MIB with the same base name, so "foo.my" yields
                        // "foo.json"; any failure while writing it is ignored and does not stop
                        // the import.
                        string jsonPath = System.IO.Path.Combine(

                            System.IO.Path.GetDirectoryName(dialog.FileName)!,

                            System.IO.Path.GetFileNameWithoutExtension(dialog.FileName) + ".json");

                        parser.SaveAsJson(jsonPath);

                    }

                    catch { }



                    if (Oids.Count >= 10)

                    {

                        MessageBox.Show("Maximum 10 OIDs allowed. Remove one first.",

                            "Limit", MessageBoxButton.OK, MessageBoxImage.Information);

                        return;

                    }



                    var selector = new SnmpOidSelector(entries) { Owner = this };

                    if (selector.ShowDialog() == true && !string.IsNullOrEmpty(selector.SelectedOid))

                    {

                        // Scalars get the ".0" instance suffix so a GET can target them directly,
                        // turning "1.3.6.1.2.1.1.5" into "1.3.6.1.2.1.1.5.0".
                        string oidToAdd = selector.IsScalar

                            ? $"{selector.SelectedOid}.0"

                            : selector.SelectedOid;



                        Oids.Add(new SnmpOid

                        {

                            Name = selector.SelectedName,

                            Oid = oidToAdd,

                            IsScalar = selector.IsScalar

                        });



                        OidListBox.ItemsSource = null;

                        OidListBox.ItemsSource = Oids;

                    }

                }

                catch (Exception ex)

                {

                    // Any exception from parsing, the selector or the add ends here, so a bad MIB
                    // file only produces a message box.
                    MessageBox.Show($"Failed to parse MIB: {ex.Message}",

                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);

                }

            }

        }



        private async void TestGet_Click(object sender, RoutedEventArgs e)

        {

            // Reads the settings currently in the form, not the saved Config, so unsaved edits can
            // be tested.
            if (OidListBox.SelectedItem is not SnmpOid oid)

                return;



            var config = GetConfigFromUI();



            // Warn if this looks like a table OID (no .0 suffix and not scalar)

            if (!oid.IsScalar && !oid.Oid.EndsWith(".0"))

            {

                var choice = MessageBox.Show(

                    $"This appears to be a table OID.\n\n" +

                    $"GET requires a specific index (e.g., .1, .2)\n" +

                    $"WALK is recommended for tables.\n\n" +

                    $"Try WALK instead?",

                    "Table OID Detected",

                    MessageBoxButton.YesNoCancel,

                    MessageBoxImage.Question);



                // Yes starts a walk of this OID in the panel, Cancel aborts, and No falls through
                // to a plain GET on the OID as entered.
                if (choice == MessageBoxResult.Yes)

                {

                    // Walk this specific OID and show in Output panel

                    var mainWindow = Application.Current.MainWindow as MainWindow;

                    if (mainWindow != null)

                    {

                        mainWindow.SnmpPanel.AddHost(HostIP);

                        mainWindow.SnmpPanel.UpdateProgress(HostIP, $"Walking {oid.Oid}\n{new string('─', 50)}\n");

                        mainWindow.SnmpPanel.SetWalkProgress(true);

                        mainWindow.SnmpPanel.ShowPanel();

                        RunWalkInBackgroundAsync(mainWindow, HostIP, oid.Oid, config);

                    }

                    return;

                }

                else if (choice == MessageBoxResult.Cancel)

                {

                    return;

                }

            }



            // Normal scalar GET — use async to not freeze UI

            try

            {

                // Disabling the whole window blocks a second test or a close-button click while
                // the request is pending.
                IsEnabled = false;

                var result = await SnmpManager.GetAsync(HostIP, oid.Oid, config);

                // The window may have been closed during the await, so no message box is shown for
                // a closed dialog.
                if (!IsLoaded) return;

                MessageBox.Show(

                    result.Success ? $"Value: {result.Value}" : $"Error: {result.Error}",

                    "Test Result",

                    MessageBoxButton.OK,

                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);

            }

            catch (Exception ex)

            {

                if (IsLoaded)

                    MessageBox.Show($"GET failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);

            }

            finally

            {

                if (IsLoaded)

                    IsEnabled = true;

            }

        }



        /// <summary>
        /// Walks from the MIB-2 root; because the start OID equals that root,
        /// RunWalkInBackgroundAsync also tries the vendor subtree afterwards.
        /// </summary>
        private async void Walk_Click(object sender, RoutedEventArgs e)

        {

            var mainWindow = Application.Current.MainWindow as MainWindow;

            if (mainWindow == null)

                return;



            var config = GetConfigFromUI();

            Logger.LogConfig("SNMP WALK", HostIP, "Walk started (MIB-2 + Enterprise)");



            // Open SNMP panel immediately — results stream in

            mainWindow.SnmpPanel.AddHost(HostIP);

            mainWindow.SnmpPanel.UpdateProgress(HostIP, $"Walking MIB-2 + Enterprise — {HostIP}\n{new string('─', 50)}\n");

            mainWindow.SnmpPanel.SetWalkProgress(true);

            mainWindow.SnmpPanel.ShowPanel();



            // Run walk in background


            _ = RunWalkInBackgroundAsync(mainWindow, HostIP, "1.3.6.1.2.1", config);



            // The button shows a confirmation and stays disabled for 1.5 seconds, which limits
            // repeated walks from quick double clicks; it is restored only if the window is still
            // open.
            if (sender is Button walkBtn)

            {

                walkBtn.Content = "✓ Started";

                walkBtn.IsEnabled = false;

                await Task.Delay(1500);

                if (IsLoaded)

                {

                    walkBtn.Content = "Walk";

                    walkBtn.IsEnabled = true;

                }

            }

        }



        /// <summary>
        /// Static, and it uses only the passed MainWindow, so it has no dependence on this dialog
        /// staying open.
        /// </summary>
        private static async Task RunWalkInBackgroundAsync(MainWindow mw, string hostIp, string startOid, SnmpConfig config)

        {

            try
            {
                // Live progress callback — writes each OID to output panel as it arrives

                var progress = new Progress<(int count, string line)>(p =>

                {

                    // Progress<T> captures the synchronization context it is created on, so when
                    // started from a UI handler each line is posted back to the UI thread before
                    // touching the panel.
                    mw.SnmpPanel.StreamOutput(hostIp, p.line);

                });

                // Phase 1: Standard MIB-2 walk (streams results live)

                var results = await SnmpManager.WalkAsync(hostIp, startOid, config, progress);

                // Phase 2: Auto-detect enterprise — read sysObjectID.0 and walk vendor-specific tree

                if (startOid == "1.3.6.1.2.1")

                {

                    // The enterprise phase only runs for a full MIB-2 walk, so a single table walk
                    // started from TestGet_Click skips it.
                    string? enterpriseOid = DetectEnterprisePrefix(results);

                    if (enterpriseOid != null)

                    {

                        Logger.LogConfig("SNMP WALK", hostIp, $"Enterprise detected: {enterpriseOid} — walking vendor tree");

                        try

                        {

                            var epResults = await SnmpManager.WalkAsync(hostIp, enterpriseOid, config, progress);

                            // Only successful vendor results are merged, so a failed or timed-out
                            // vendor walk adds no error entries to the final count.
                            var epOk = epResults.Where(r => r.Success).ToList();

                            if (epOk.Count > 0)

                                results.AddRange(epOk);

                        }

                        catch { } // enterprise walk is best-effort

                    }

                }

                // The progress indicator is cleared before the results are handed to the panel, on
                // both the success path and the catch path.
                mw.SnmpPanel.SetWalkProgress(false);

                mw.SnmpPanel.AddWalkResult(hostIp, results);



                int ok = results.Count(r => r.Success);

                if (ok > 0)

                {

                    // Any failed entry alongside successes is reported as a partial walk, for
                    // example 120 successes plus one failure gives "120 OIDs found (partial —
                    // timed out)".
                    string timeoutNote = results.Any(r => !r.Success) ? " (partial — timed out)" : "";

                    mw.SnmpPanel.AppendOutput(hostIp, $"\n✅ Walk complete — {ok} OIDs found{timeoutNote}");

                    Logger.LogConfig("SNMP WALK", hostIp, $"Walk complete — {ok} OIDs found{timeoutNote}");

                }

                else

                {

                    // With no successes the first error is shown, or a generic message when the
                    // result list is empty.
                    string err = results.FirstOrDefault(r => !r.Success)?.Error ?? "No response from device";

                    mw.SnmpPanel.AppendOutput(hostIp, $"Walk complete — 0 OIDs found\n  ⚠ {err}\n  Check: IP reachable? SNMP enabled? Community string correct?");

                    Logger.LogConfig("SNMP WALK", hostIp, $"Walk failed — {err}");

                }

            }
            catch (Exception ex)

            {

                mw.SnmpPanel.SetWalkProgress(false);

                mw.SnmpPanel.AppendOutput(hostIp, $"Walk error: {ex.Message}");

                Logger.LogConfig("SNMP WALK", hostIp, $"Walk error: {ex.Message}");

            }

        }



        /// <summary>
        /// Returns null, so no vendor walk happens, when sysObjectID is missing, empty or outside
        /// the private enterprises subtree.
        /// </summary>
        private static string? DetectEnterprisePrefix(List<SnmpResult> mib2Results)

        {

            // Read sysObjectID.0 from MIB-2 walk results

            var sysObjId = mib2Results.FirstOrDefault(r => r.Success && r.Oid == "1.3.6.1.2.1.1.2.0");

            if (sysObjId == null || string.IsNullOrEmpty(sysObjId.Value))

                return null;



            // sysObjectID looks like: 1.3.6.1.4.1.9.1.1227

            // Enterprise prefix = 1.3.6.1.4.1 + first number after 4.1

            // e.g. 1.3.6.1.4.1.9.1.1227 → walk 1.3.6.1.4.1.9

            string val = sysObjId.Value.Trim();

            if (!val.StartsWith("1.3.6.1.4.1."))

                return null;



            var parts = val.Split('.');

            // parts[0..6] = 1.3.6.1.4.1.VENDOR → enterprise base

            if (parts.Length < 7)

                return null;



            // Keeping the first seven components gives the private enterprises arc plus the vendor
            // number.
            return string.Join(".", parts.Take(7));

        }



        /// <summary>
        /// Rebuilds Config from the form so the caller receives exactly what is displayed; the OID
        /// list is already current.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)

        {

            Config = GetConfigFromUI();

            // The community string is masked in the log rather than written out.
            Logger.LogConfig("SNMP CONFIG", HostIP,

                $"Saved — v{Config.Version}, community='***', timeout={Config.Timeout}s, OIDs={Oids.Count}");

            // Setting DialogResult is what makes the caller's ShowDialog return true, the signal
            // to read Config and Oids.
            DialogResult = true;

            Close();

        }



        private void Cancel_Click(object sender, RoutedEventArgs e)

        {

            // False tells the caller to ignore Config and Oids; the Config field itself is left as
            // it was.
            DialogResult = false;

            Close();

        }



        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)

        {

            // DragMove works only while the left button is down, so the state is checked before
            // moving the window by its border.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();

        }



        /// <summary>
        /// Builds a new object on each call, so GETs and walks never share or change the stored
        /// Config.
        /// </summary>
        private SnmpConfig GetConfigFromUI()

        {

            // Any index other than 0, including -1 for no selection, means V2c; a timeout that
            // does not parse falls back to 30, so "abc" gives 30 while "5" gives 5 and "-3" passes
            // through as -3.
            return new SnmpConfig

            {

                Version = VersionCombo.SelectedIndex == 0 ? SnmpVersion.V1 : SnmpVersion.V2c,

                Community = CommunityText.Text,

                Timeout = int.TryParse(TimeoutText.Text, out int t) ? t : 30

            };

        }

    }

}
