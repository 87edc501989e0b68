/*
 * The window holds host tiles on a canvas, each a TileShell around a HostCardControl, plus one
 * SNMP tile while SNMP is on. At start, the session given on the command line (otherwise the
 * auto-save) becomes tiles, and if its SNMP mode was on, it also becomes SNMP hosts. Save writes
 * tile positions and SNMP state back into the same SessionData. While SNMP is enabled, SNMP state
 * lives in SnmpManager.MonitoredHosts; while it is off, it lives in _session.SnmpHosts, and
 * SetSnmp moves it between the two. Group counts are recomputed whenever a card changes state or a
 * host is added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace NORROMEX
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Replaced by a loaded session; while SNMP is off, it also holds the SNMP host data.
        /// </summary>
        private SessionManager.SessionData _session = new();
        /// <summary>
        /// Set only while SNMP is enabled.
        /// </summary>
        private TileShell? _snmpTile;

        public List<UIElement> SelectedTiles { get; } = new();

        /// <summary>
        /// One pill for each entry in GroupPickerWindow.GroupNames; UpdateGroupCounts fills in the
        /// counts.
        /// </summary>
        public ObservableCollection<GroupTile> Groups { get; } =
            new(GroupPickerWindow.GroupNames.Select(g => new GroupTile { GroupId = g.Key, Name = g.Value }));

        public MainWindow(string? sessionPath = null)
        {
            InitializeComponent();
            GroupPills.ItemsSource = Groups;
            // Each trap is written to the SNMP panel under its source IP, with its severity icon
            // and time.
            SnmpTrapListener.TrapReceived += trap =>
                SnmpPanel.AppendOutput(trap.SourceIp, $"{trap.SeverityIcon} [{trap.Timestamp:HH:mm:ss}] Trap {trap.TrapOid} — {trap.Description}");

            try
            {
                // A path from the command line sets LastSavedPath, so Save can offer to overwrite
                // it; only this branch passes the session to the Logger.
                if (sessionPath != null)
                {
                    // A null result falls back to an empty session.
                    _session = SessionManager.LoadSession(sessionPath) ?? new();
                    SessionManager.LastSavedPath = sessionPath;
                    Logger.SetSession(_session);
                }
                else if (SessionManager.HasAutoSave())
                {
                    _session = SessionManager.LoadSession(SessionManager.AutoSaveFile) ?? new();
                }
            }
            catch (Exception ex)
            {
                // After a failure the window still opens with whatever _session holds, an empty
                // session if the load threw.
                MessageBox.Show($"Cannot open session:\n{ex.Message}", "Session", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Tiles return to their saved positions and z-order; every card counts as offline
            // until its first ping answers.
            foreach (var host in _session.Hosts)
                PlaceTile(new HostCardControl(host), host.X, host.Y, host.ZIndex);
            UpdateGroupCounts();
            // Switching on can still be refused without a subscription, in which case the SNMP
            // data stays in _session.SnmpHosts.
            if (_session.SnmpModeEnabled)
                SetSnmp(true);
        }

        /// <summary>
        /// Only tiles whose content is a HostCardControl, so the SNMP tile is left out.
        /// </summary>
        private IEnumerable<HostCardControl> Cards() =>
            TileCanvas.Children.OfType<TileShell>().Select(t => t.Content).OfType<HostCardControl>();

        private TileShell PlaceTile(UIElement content, double x, double y, int zIndex)
        {
            // Each card's up/down change recomputes the group counts.
            if (content is HostCardControl card)
                card.StatusChanged += UpdateGroupCounts;
            var tile = new TileShell { Content = content };
            tile.InitDragIndex(zIndex);
            DragBehavior.SetCanDrag(tile, true);
            Canvas.SetLeft(tile, x);
            Canvas.SetTop(tile, y);
            TileCanvas.Children.Add(tile);
            return tile;
        }

        private Point NextFreeSlot()
        {
            for (int k = 0; ; k++)
            {
                // The slots form a grid of 5 columns, 190 wide, and rows 140 high, starting at
                // (10, 10); k = 7 gives (390, 150). A slot is taken when a tile's top-left lies
                // within half a cell of it, so the loop ends at the first free cell.
                var slot = new Point(10 + k % 5 * 190, 10 + k / 5 * 140);
                if (!TileCanvas.Children.OfType<TileShell>().Any(t =>
                        Math.Abs(Canvas.GetLeft(t) - slot.X) < 95 && Math.Abs(Canvas.GetTop(t) - slot.Y) < 70))
                    return slot;
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            string ip = IpBox.Text.Trim();
            // Only an empty box is ignored; any other text is used as the address.
            if (ip.Length == 0) return;

            var slot = NextFreeSlot();
            // Using the child count as the z-index puts the new tile above the tiles placed before
            // it.
            PlaceTile(new HostCardControl(new SessionManager.HostData { IP = ip }), slot.X, slot.Y, TileCanvas.Children.Count);
            UpdateGroupCounts();
            Logger.LogConfig("ADD", ip, "Host added");
            IpBox.Clear();
        }

        public void SelectTile(TileShell tile)
        {
            // Prevents duplicates when a tile is selected again.
            if (!SelectedTiles.Contains(tile))
                SelectedTiles.Add(tile);
            tile.IsSelected = true;
        }

        public void DeselectTile(TileShell tile)
        {
            SelectedTiles.Remove(tile);
            tile.IsSelected = false;
        }

        public void UpdateCanvasHeight()
        {
            // Bottom of the lowest tile plus a 20 margin, or 20 when there are no tiles.
            TileCanvas.Height = TileCanvas.Children.OfType<TileShell>()
                .Select(t => Canvas.GetTop(t) + t.ActualHeight).DefaultIfEmpty(0).Max() + 20;
        }

        public void UpdateGroupCounts()
        {
            var cards = Cards().ToList();
            foreach (var group in Groups)
            {
                // A host whose GroupId matches no group is counted in none.
                group.Total = cards.Count(c => c.Host.GroupId == group.GroupId);
                group.Online = cards.Count(c => c.Host.GroupId == group.GroupId && c.IsOnline);
            }
        }

        /// <summary>
        /// Throws if no group has this id.
        /// </summary>
        public void RenameGroup(int groupId, string name) => Groups.First(g => g.GroupId == groupId).Name = name;

        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
            MagneticAlignmentHelper.IsEnabled = TileShell.SnapTiles;

        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) =>
            MagneticAlignmentHelper.ResetSuppression();

        private void AlertLog_Click(object sender, RoutedEventArgs e) => new SnmpAlertLogWindow { Owner = this }.Show();

        private void SnmpSwitch_Click(object sender, RoutedEventArgs e) => SetSnmp(SnmpSwitch.IsChecked == true);

        /// <summary>The global SNMP switch; it turns on only with a subscription</summary>
        public void SetSnmp(bool on)
        {
            // Without a subscription, switching on is refused with a message and the switch is
            // reset to off.
            if (on && !FeatureLockConfig.AllowSnmp)
            {
                MessageBox.Show("SNMP monitoring needs a subscription.", "SNMP", MessageBoxButton.OK, MessageBoxImage.Information);
                on = false;
            }
            SnmpSwitch.IsChecked = on;
            // A repeated call with the current state ends here, so hosts are not added to
            // MonitoredHosts twice.
            if (on == SnmpManager.IsEnabled) return;

            SnmpManager.IsEnabled = on;
            if (on)
            {
                var slot = NextFreeSlot();
                _snmpTile = PlaceTile(new SnmpDummyControl(), slot.X, slot.Y, TileCanvas.Children.Count);
                SnmpTrapListener.Start();
                // Restores each saved SNMP host that still has a tile.
                foreach (var data in _session.SnmpHosts)
                    ApplySnmpHost(data);
            }
            else
            {
                // Kept for the next switch-on and for the session file
                _session.SnmpHosts = CollectSnmpHosts();
                // CollectSnmpHosts above reads the panel's walk results, so it has to run before
                // ClearEverything below.
                SnmpManager.StopAllPolling();
                SnmpTrapListener.Stop();
                TileCanvas.Children.Remove(_snmpTile);
                _snmpTile = null;
                SnmpPanel.ClearEverything();
                SnmpPanel.HidePanel();
            }
            Logger.LogConfig("SNMP", "Switch", on ? "Enabled" : "Disabled");
        }

        private void ApplySnmpHost(SessionManager.SnmpHostData data)
        {
            // Hosts with no tile are skipped; the next CollectSnmpHosts drops their data.
            var card = Cards().FirstOrDefault(c => c.HostIp == data.IP);
            if (card == null) return;

            var host = new SnmpHost
            {
                IP = data.IP,
                Config = new SnmpConfig { Version = (SnmpVersion)data.Config.Version, Community = data.Config.Community, Timeout = data.Config.Timeout },
                Oids = data.Oids.Select(o => new SnmpOid { Name = o.Name, Oid = o.Oid, IsScalar = o.IsScalar }).ToList()
            };
            SnmpManager.MonitoredHosts.Add(host);

            // The saved rules replace the card's current rules before SetupSnmp builds the watches
            // from them.
            card.AlertConfigs.Clear();
            card.AlertConfigs.AddRange(data.OidConfigs.Select(c => new SnmpOidConfig
            {
                Name = c.Name,
                Oid = c.Oid,
                Syntax = c.Syntax,
                Category = c.Category,
                AlertType = (AlertConditionType)c.AlertType,
                ThresholdValue = c.ThresholdValue,
                AlertMessage = c.AlertMessage,
                SoundType = (SnmpAlertSound.AlertType)c.SoundType,
                Volume = c.Volume,
                CustomSoundPath = c.CustomSoundPath
            }));
            card.SetupSnmp(host.Config, host.Oids, $"SNMP {host.Config.Version}");

            SnmpPanel.AddHost(data.IP);
            // Saved walk results are given back to the panel as successful, so "Configure
            // Alert..." can use them without a new walk.
            SnmpPanel.AddWalkResult(data.IP, data.WalkResults
                .Select(w => new SnmpResult { Oid = w.Oid, Value = w.Value, DataType = w.DataType, Success = true }).ToList());
        }

        private List<SessionManager.SnmpHostData> CollectSnmpHosts()
        {
            var cards = Cards().ToList();
            // Converts each running host back into session data: its settings, its OIDs, the alert
            // rules of the cards with its IP, and its successful walk results.
            var hosts = SnmpManager.MonitoredHosts.Select(h => new SessionManager.SnmpHostData
            {
                IP = h.IP,
                Config = new SessionManager.SnmpConfigData { Version = (int)h.Config.Version, Community = h.Config.Community, Timeout = h.Config.Timeout },
                Oids = h.Oids.Select(o => new SessionManager.SnmpOidData { Name = o.Name, Oid = o.Oid, IsScalar = o.IsScalar }).ToList(),
                OidConfigs = cards.Where(c => c.HostIp == h.IP).SelectMany(c => c.AlertConfigs).Select(c => new SessionManager.SnmpOidConfigData
                {
                    Name = c.Name,
                    Oid = c.Oid,
                    Syntax = c.Syntax,
                    Category = c.Category,
                    AlertType = (int)c.AlertType,
                    ThresholdValue = c.ThresholdValue,
                    AlertMessage = c.AlertMessage,
                    SoundType = (int)c.SoundType,
                    Volume = c.Volume,
                    CustomSoundPath = c.CustomSoundPath
                }).ToList(),
                WalkResults = (SnmpPanel.GetWalkResults(h.IP) ?? new()).Where(r => r.Success)
                    .Select(r => new SessionManager.SnmpWalkResultData { Oid = r.Oid, Value = r.Value, DataType = r.DataType }).ToList()
            }).ToList();

            // SNMP hosts that were loaded but are not running (SNMP off) stay while their tile does
            hosts.AddRange(_session.SnmpHosts.Where(d => hosts.All(h => h.IP != d.IP) && cards.Any(c => c.HostIp == d.IP)));
            return hosts;
        }

        private List<SessionManager.HostData> CollectHosts() => TileCanvas.Children.OfType<TileShell>()
            .Where(t => t.Content is HostCardControl)
            .Select(t =>
            {
                // Writes each tile's position and z-order into the HostData object the card
                // already holds, so the session sees them in place.
                var host = ((HostCardControl)t.Content).Host;
                host.X = Canvas.GetLeft(t);
                host.Y = Canvas.GetTop(t);
                host.ZIndex = Panel.GetZIndex(t);
                return host;
            }).ToList();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string? path = null;
            // For a session that was saved or opened before, the option dialog chooses between
            // Cancel, Overwrite and a new path; other sessions go straight to the file dialog.
            if (!SessionManager.IsNewSession())
            {
                var option = new SaveOptionDialog { Owner = this };
                option.ShowDialog();
                if (option.Result == SaveOptionResult.Cancel) return;
                if (option.Result == SaveOptionResult.Overwrite) path = SessionManager.LastSavedPath;
            }
            if (path == null)
            {
                var dialog = new SaveFileDialog { Filter = SessionManager.SessionFileFilter, DefaultExt = SessionManager.SessionFileExtension };
                if (dialog.ShowDialog(this) != true) return;
                path = dialog.FileName;
            }

            // The session is brought up to date before writing, so it keeps the collected state
            // even if the write fails.
            _session.Hosts = CollectHosts();
            _session.SnmpModeEnabled = SnmpManager.IsEnabled;
            _session.SnmpHosts = CollectSnmpHosts();
            Logger.LogConfig("SAVE", path, $"{_session.Hosts.Count} host(s)");
            try
            {
                SessionManager.SaveSession(_session, path);
            }
            catch (Exception ex)
            {
                // A failed write is reported to the user and not rethrown.
                MessageBox.Show($"Cannot save session:\n{ex.Message}", "Save", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing passes only the host list, through the one-argument SaveSession overload.
            SessionManager.SaveSession(CollectHosts());
        }
    }
}
