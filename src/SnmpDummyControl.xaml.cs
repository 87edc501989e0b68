/*
 * Panel whose buttons hand work to other parts of the application: uploading MIB files through
 * HostCardControl, opening the MIB folder in the shell, switching SNMP off or showing the SNMP
 * panel on the main window, and summarising the trap listener's log in a message box. It holds no
 * state of its own.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace NORROMEX
{
    public partial class SnmpDummyControl : UserControl
    {
        public SnmpDummyControl()
        {
            InitializeComponent();
        }

        private void UploadMib_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            HostCardControl.UploadMibFiles(Window.GetWindow(this));
        }

        private void OpenMibFolder_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first so the shell has something to open. UseShellExecute is
            // needed to open a folder path, and any launch failure is shown to the user instead of
            // propagating.
            MibRepository.EnsureFolderExists();
            try
            {
                Process.Start(new ProcessStartInfo { FileName = MibRepository.GetMibFolder(), UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Cannot open folder: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does nothing if the main window is not a MainWindow, because the as cast then yields
        /// null.
        /// </summary>
        private void DisableSnmp_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow)?.SetSnmp(false);
        }

        private void ShowPanel_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow)?.SnmpPanel.ShowPanel();
        }

        /// <summary>
        /// View Trap Log — показывает журнал полученных SNMP trap
        /// </summary>
        private void ViewTrapLog_Click(object sender, RoutedEventArgs e)
        {
            var status = SnmpTrapListener.IsRunning
                ? $"Trap listener active on port {SnmpTrapListener.Port}"
                : "Trap listener not running";

            var logs = SnmpTrapListener.TrapLog;
            if (logs.Count == 0)
            {
                System.Windows.MessageBox.Show($"📡 {status}\nNo traps received yet.",
                    "SNMP Trap Log", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // Lists only the first 50 entries in TrapLog order, while the header reports the full
            // count: for example, 120 traps give a header of 120 and 50 lines.
            var recent = logs.Take(50).Select(t => $"{t.SeverityIcon} [{t.Timestamp:HH:mm:ss}] {t.SourceIp}: {t.Description}");
            var text = $"📡 {status} — {logs.Count} trap(s)\n" + string.Join("\n", recent);

            System.Windows.MessageBox.Show(text, "SNMP Trap Log",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
    }
}
