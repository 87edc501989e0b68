/*
 * The card pings its host once at construction and then every 3 seconds, with a 2-second timeout.
 * It keeps the last 40 round-trip times for a polyline waveform, and it logs uptime and raises
 * StatusChanged only when the up/down state flips. SetupSnmp gives SnmpManager the shown OIDs plus
 * one hidden slot per alert rule. SnmpManager's callback is marshalled to the UI thread, where
 * ShowSnmpValues redraws the values and evaluates each rule whose slot has a new update time.
 * Rules live in AlertConfigs, which MainWindow fills from session data and WalkSelect_Click edits,
 * and SetupSnmp must run again after an edit to rebuild the watches. Stop halts pinging and
 * polling for a removed tile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace NORROMEX
{
    /// <summary>
    /// The card of one host: pings it, shows its state and a waveform of recent ping times,
    /// polls its SNMP OIDs and raises the alerts of its rules
    /// </summary>
    public partial class HostCardControl : UserControl
    {
        /// <summary>
        /// Number of samples kept and the number of horizontal positions in the waveform; once it
        /// is exceeded, the oldest sample is dropped.
        /// </summary>
        private const int WaveSamples = 40;
        private static readonly SolidColorBrush NormalBorder = new(Color.FromRgb(0x3A, 0x3F, 0x4B));

        private readonly DispatcherTimer _pingTimer = new() { Interval = TimeSpan.FromSeconds(3) };
        private readonly List<long> _pingTimes = new(); // ms, -1 when the host did not answer
        /// <summary>
        /// Set while a ping is pending, so a tick that arrives meanwhile returns at once instead of
        /// starting a second ping.
        /// </summary>
        private bool _pinging;
        /// <summary>
        /// Null until the first ping completes, so the first result always counts as a change: it
        /// logs uptime and raises StatusChanged.
        /// </summary>
        private bool? _online;
        private bool _highlight;

        private SnmpConfig? _snmpConfig;
        private List<SnmpOid> _snmpOids = new();
        private List<AlertWatch> _watches = new();

        public SessionManager.HostData Host { get; }
        public string HostIp => Host.IP;
        public bool IsOnline => _online == true;
        public List<SnmpOidConfig> AlertConfigs { get; } = new();
        public int ActiveAlertCount => _watches.Count(w => w.Active);

        /// <summary>Raised when the host goes up or down</summary>
        public event Action? StatusChanged;

        public HostCardControl(SessionManager.HostData host)
        {
            InitializeComponent();
            Host = host;
            IpText.Text = host.IP;
            NameText.Text = DisplayName;

            _pingTimer.Tick += async (_, _) => await PingAsync();
            _pingTimer.Start();
            // Starts a ping at once instead of waiting 3 seconds for the first tick.
            _ = PingAsync();
        }

        private string DisplayName => string.IsNullOrEmpty(Host.Name) ? Host.IP : Host.Name;

        public bool Highlight
        {
            get => _highlight;
            set
            {
                _highlight = value;
                CardBorder.BorderBrush = value ? Brushes.Cyan : NormalBorder;
            }
        }

        public void Rename(string name)
        {
            Host.Name = name;
            NameText.Text = DisplayName;
        }

        /// <summary>Stops pinging and SNMP polling, for a removed tile</summary>
        public void Stop()
        {
            _pingTimer.Stop();
            SnmpManager.StopPolling(Host.IP);
        }

        private async Task PingAsync()
        {
            if (_pinging) return;
            _pinging = true;
            long time = -1;
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(Host.IP, 2000);
                if (reply.Status == IPStatus.Success) time = reply.RoundtripTime;
            }
            catch (PingException) { }
            finally { _pinging = false; }
            // After Stop has disabled the timer, a ping that finishes late changes nothing on the
            // card and logs or raises nothing.
            if (!_pingTimer.IsEnabled) return;

            bool online = time >= 0;
            _pingTimes.Add(time);
            // Keeps at most WaveSamples entries: the 41st sample removes the first.
            if (_pingTimes.Count > WaveSamples) _pingTimes.RemoveAt(0);
            UpDownText.Text = online ? "UP" : "DOWN";
            UpDownText.Foreground = LedDot.Fill = online ? Brushes.LimeGreen : Brushes.Red;
            PingText.Text = online ? $"{time} ms" : "timeout";
            InvalidateWaveform();

            // Only transitions are logged and signalled; repeated equal results only refresh the
            // text and the waveform.
            if (_online != online)
            {
                _online = online;
                Logger.LogUptime(Host.IP, DisplayName, online, time);
                StatusChanged?.Invoke();
            }
        }

        /// <summary>Redraws the ping waveform at the card's present size</summary>
        public void InvalidateWaveform()
        {
            // Reads the laid-out size, so nothing is drawn until the canvas has a nonzero width
            // and height.
            double width = WaveCanvas.ActualWidth, height = WaveCanvas.ActualHeight;
            var points = new PointCollection();
            if (width > 0 && height > 0 && _pingTimes.Count > 0)
            {
                // The slowest answered ping is drawn at the top. The floor of 1 avoids dividing by
                // zero when every time is 0 or -1. Example on a 40-high canvas with times 10, 20
                // and -1: max is 20, so 20 ms gives y = 39 - 38 = 1, 10 ms gives y = 20, and the
                // timeout gives y = 40.
                double max = Math.Max(1, _pingTimes.Max());
                // Divides the width into WaveSamples - 1 gaps, so a full buffer spans the whole
                // width (width 390 gives step 10, last x 390); fewer samples cover only the left
                // part.
                double step = width / (WaveSamples - 1);
                for (int i = 0; i < _pingTimes.Count; i++)
                {
                    // Unanswered pings lie on the bottom line
                    double y = _pingTimes[i] < 0 ? height : height - 1 - _pingTimes[i] / max * (height - 2);
                    points.Add(new Point(i * step, y));
                }
            }
            WaveLine.Points = points;
        }

        /// <summary>
        /// Stores the host's SNMP settings and polls its OIDs and those of its alert rules.
        /// A null status text leaves the shown one as it is.
        /// </summary>
        public void SetupSnmp(SnmpConfig config, List<SnmpOid> oids, string? statusText)
        {
            _snmpConfig = config;
            // Stores the caller's list itself, so later changes to it show up in the next redraw.
            _snmpOids = oids;
            if (statusText != null)
            {
                SnmpStatusText.Text = statusText;
                SnmpStatusText.Visibility = Visibility.Visible;
            }

            // A rule that stays keeps its last value and alert
            _watches = AlertConfigs.Select(rule => _watches.FirstOrDefault(w => w.Rule == rule)
                ?? new AlertWatch { Rule = rule, Slot = new SnmpOid { Name = rule.Name, Oid = rule.Oid } }).ToList();

            // Updates come on a timer thread
            SnmpManager.StartPolling(Host.IP, oids.Concat(_watches.Select(w => w.Slot)).ToList(), config,
                _ => Dispatcher.BeginInvoke(ShowSnmpValues));
            ShowSnmpValues();
        }

        private void ShowSnmpValues()
        {
            // Shows "…" until a value arrives; otherwise it shows the MIB translation of the
            // value, or the raw value when there is none.
            SnmpValuesText.Text = string.Join("\n", _snmpOids.Select(o =>
                $"{o.Name}: {(o.LastValue == null ? "…" : MibRepository.TranslateValue(o.Oid, o.LastValue) ?? o.LastValue)}"));
            SnmpValuesText.Visibility = _snmpOids.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // A rule is evaluated only when its slot has a newer LastUpdate. Redraws such as the
            // direct call from SetupSnmp therefore neither re-trigger a rule nor feed the same
            // value in as Previous again.
            foreach (var watch in _watches.Where(w => w.Slot.LastUpdate != w.Seen))
            {
                watch.Seen = watch.Slot.LastUpdate;
                // A missing value is tested as an empty string.
                string value = watch.Slot.LastValue ?? "";
                bool holds = watch.Rule.IsTriggered(value, watch.Previous);
                watch.Previous = value;
                // An acknowledgement lasts only while the condition holds; once the condition is
                // false, its next onset alerts again.
                if (!holds) watch.Acknowledged = false;

                // Logging and sound happen only on the transition to active, not on every sample
                // while the condition keeps holding.
                if (holds && !watch.Active && !watch.Acknowledged)
                {
                    watch.Active = true;
                    Logger.LogSnmpAlert(Host.IP, DisplayName, watch.Rule.Name, watch.Rule.AlertMessage, value);
                    SnmpAlertSound.Play(watch.Rule.SoundType, watch.Rule.Volume, watch.Rule.CustomSoundPath);
                }
                else if (!holds && watch.Active && watch.Rule.AlertType is AlertConditionType.GreaterThan
                    or AlertConditionType.LessThan or AlertConditionType.Equal or AlertConditionType.NotEqual)
                {
                    watch.Active = false;
                    Logger.LogSnmpClear(Host.IP, DisplayName, watch.Rule.Name, $"Back to normal (Value: {value})");
                }
            }
            ShowAlertCount();
        }

        private void ShowAlertCount()
        {
            AlertText.Text = $"⚠ {ActiveAlertCount} alert(s)";
            AlertText.Visibility = ActiveAlertCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        public void AcknowledgeAlerts()
        {
            SnmpAlertSound.Stop();
            // Stops the sound once, then turns every active watch off and logs each one as
            // acknowledged.
            foreach (var watch in _watches.Where(w => w.Active))
            {
                watch.Active = false;
                watch.Acknowledged = true; // silent until its condition stops holding
                Logger.LogSnmpClear(Host.IP, DisplayName, watch.Rule.Name, "Acknowledged");
            }
            ShowAlertCount();
        }

        /// <summary>"Configure Alert...": picks one of the host's walk results and edits its alert rule</summary>
        public void WalkSelect_Click(object sender, RoutedEventArgs e)
        {
            // The main window supplies the walk results from its SNMP panel and owns both dialogs.
            if (Application.Current.MainWindow is not MainWindow mw) return;
            // Reloads the MIB files so that files uploaded since the last load name the OIDs.
            MibRepository.LoadAllOids(forceReload: true);

            var results = mw.SnmpPanel.GetWalkResults(Host.IP)?.Where(r => r.Success).ToList();
            if (results == null || results.Count == 0)
            {
                MessageBox.Show("No walk results for this host yet.\nRun Walk first (SNMP → Settings → Walk).",
                    "Configure Alert", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Each result is named by its MIB entry, or by the OID when there is none. A result
            // that already has a rule gets a star and its tag, e.g. "⭐ ifInOctets > 70".
            var items = results.Select(r =>
            {
                var entry = MibRepository.GetByOid(r.Oid);
                var rule = AlertConfigs.FirstOrDefault(c => c.Oid == r.Oid);
                string name = entry?.Name ?? r.Oid;
                return new WalkResultItem
                {
                    Oid = r.Oid,
                    Value = r.Value ?? "",
                    Syntax = r.DataType ?? "",
                    MibEntry = entry,
                    DisplayName = rule == null ? name : $"⭐ {name} {GetAlertConditionTag(rule)}".TrimEnd(),
                    Category = MibRepository.DetectCategory(name, entry?.Description ?? "")
                };
            }).ToList();

            // The selector gets entries built from these items and keyed by OID, so a duplicate
            // OID keeps its last item; an OID ending in ".0" is marked scalar.
            var listed = new Dictionary<string, MibParser.MibEntry>();
            foreach (var item in items)
                listed[item.Oid] = new MibParser.MibEntry { Name = item.DisplayName, FullOid = item.Oid, IsObjectType = true, IsScalar = item.Oid.EndsWith(".0") };
            var selector = new SnmpOidSelector(listed) { Owner = mw };
            if (selector.ShowDialog() != true) return;

            // Looks up the item whose OID the selector returned.
            var chosen = items.First(i => i.Oid == selector.SelectedOid);
            var existing = AlertConfigs.FirstOrDefault(c => c.Oid == chosen.Oid);
            var dialog = new AlertConfigWindow(chosen, existing) { Owner = mw };
            if (dialog.ShowDialog() != true) return;

            // Replaces any rule for the same OID, so this path leaves at most one rule per OID.
            if (existing != null) AlertConfigs.Remove(existing);
            AlertConfigs.Add(dialog.Configuration);
            // An OID unknown to the MIB files is saved as a custom OID under the rule's name.
            if (chosen.MibEntry == null)
                MibRepository.SaveCustomOid(dialog.Configuration.Name, chosen.Oid, chosen.Syntax);
            Logger.LogConfig("SNMP ALERT", Host.IP,
                $"Alert rule saved — {dialog.Configuration.Name} {GetAlertConditionTag(dialog.Configuration)}".TrimEnd());

            // A host that SnmpManager does not monitor yet is registered with the card's settings,
            // or default ones. SetupSnmp then restarts polling with the new rule, and its null
            // status text keeps the shown status.
            var host = SnmpManager.MonitoredHosts.FirstOrDefault(h => h.IP == Host.IP);
            if (host == null)
            {
                host = new SnmpHost { IP = Host.IP, Config = _snmpConfig ?? new SnmpConfig(), Oids = _snmpOids };
                SnmpManager.MonitoredHosts.Add(host);
            }
            SetupSnmp(host.Config, host.Oids, null);
        }

        /// <summary>A rule's short tag, such as "> 70", "!= 2" or "+10%"; empty for value changed</summary>
        public static string GetAlertConditionTag(SnmpOidConfig config) => config.AlertType switch
        {
            AlertConditionType.GreaterThan => $"> {config.ThresholdValue}",
            AlertConditionType.LessThan => $"< {config.ThresholdValue}",
            AlertConditionType.Equal => $"= {config.ThresholdValue}",
            AlertConditionType.NotEqual => $"!= {config.ThresholdValue}",
            AlertConditionType.PercentIncrease => $"+{config.ThresholdValue}%",
            AlertConditionType.PercentDecrease => $"-{config.ThresholdValue}%",
            _ => ""
        };

        /// <summary>
        /// Copies the chosen files into the MIB folder, overwriting files of the same name. A file
        /// that fails gets its own warning while the rest continue, and the summary appears only if
        /// at least one copy succeeded.
        /// </summary>
        public static void UploadMibFiles(Window? owner)
        {
            MibRepository.EnsureFolderExists();

            var dlg = new OpenFileDialog
            {
                Filter = "MIB Files (*.my;*.mib;*.txt)|*.my;*.mib;*.txt|All Files (*.*)|*.*",
                Title = "Select MIB file(s) to upload",
                Multiselect = true
            };

            if (dlg.ShowDialog(owner) != true) return;

            int uploaded = 0;
            var copied = new List<string>();
            foreach (string file in dlg.FileNames)
            {
                try
                {
                    string dest = Path.Combine(MibRepository.GetMibFolder(), Path.GetFileName(file));
                    File.Copy(file, dest, overwrite: true);
                    copied.Add(Path.GetFileName(file));
                    uploaded++;
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Failed to copy {Path.GetFileName(file)}:\n{ex.Message}",
                        "Upload Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                }
            }

            if (uploaded > 0)
            {
                System.Windows.MessageBox.Show($"Uploaded {uploaded} file(s) to MIB folder:\n{string.Join("\n", copied)}",
                    "Upload Complete", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                Logger.LogConfig("MIB UPLOAD", "SnmpDummy", $"Uploaded {uploaded} file(s)");
            }
        }

        /// <summary>
        /// Per-rule alert state; SetupSnmp rebuilds the list, ShowSnmpValues updates it, and
        /// AcknowledgeAlerts clears it.
        /// </summary>
        private sealed class AlertWatch
        {
            public SnmpOidConfig Rule { get; init; } = null!;
            public SnmpOid Slot { get; init; } = null!;
            /// <summary>
            /// The slot's LastUpdate at the last evaluation. Both start at the default DateTime, so
            /// a rule is not evaluated before its first update.
            /// </summary>
            public DateTime Seen { get; set; }
            /// <summary>
            /// The value from the previous evaluation, passed to IsTriggered as the base for change
            /// rules; it is null before the first evaluation.
            /// </summary>
            public string? Previous { get; set; }
            public bool Active { get; set; }
            public bool Acknowledged { get; set; }
        }
    }
}
