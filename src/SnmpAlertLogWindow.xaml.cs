/*
 * Shows the SNMP alert log entries that Logger returns in a grid, reloading them when the window
 * opens, every two seconds, after a clear and on demand. Export and clear go straight through
 * Logger, with a confirmation before clearing and a message box reporting the export result. The
 * rest drives the custom window chrome: minimize, maximize with a glyph swap, title-bar drag and
 * double-click, and edge resizing handed to the system through WM_SYSCOMMAND.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NORROMEX
{
    /// <summary>
    /// Interaction logic for SnmpAlertLogWindow.xaml
    /// </summary>
    public partial class SnmpAlertLogWindow : Window
    {
        /// <summary>
        /// Created and started in the constructor and stopped in OnClosing; it ticks on the UI
        /// dispatcher, so LoadLogs can touch the grid directly.
        /// </summary>
        private DispatcherTimer? refreshTimer;

        /// <summary>
        /// Used only by ResizeBorder_MouseLeftButtonDown to pass a resize command to this window's
        /// handle.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        public SnmpAlertLogWindow()
        {
            InitializeComponent();
            // Loads once before the timer starts so the grid is filled immediately instead of
            // after the first two-second tick.
            LoadLogs();
            
            // Setup auto-refresh timer
            refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            refreshTimer.Tick += (s, e) => LoadLogs();
            refreshTimer.Start();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Stops the ticks so LoadLogs is not called again once the window has closed.
            refreshTimer?.Stop();
            base.OnClosing(e);
        }

        private void LoadLogs()
        {
            var logs = Logger.GetSnmpAlertLogs();
            // Each call replaces the grid's whole source with a fresh result from Logger rather
            // than appending to it.
            LogDataGrid.ItemsSource = logs;
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            LoadLogs();
        }

        private void SaveAsButton_Click(object sender, RoutedEventArgs e)
        {
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
                FileName = $"snmp_alert_logs_{DateTime.Now:yyyyMMdd}.csv",
                DefaultExt = "csv"
            };

            // ShowDialog returns a nullable bool; only an explicit true, meaning the user chose a
            // file, starts the export.
            if (saveDialog.ShowDialog() == true)
            {
                try
                {
                    Logger.ExportSnmpAlertLogs(saveDialog.FileName);
                    MessageBox.Show("Logs exported successfully!", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Clear all SNMP alert logs?\n\nNote: This will PERMANENTLY delete all SNMP alert logs in the current session.",
                "Clear Logs",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // Reloads right after clearing so the grid empties at once rather than on the next
                // tick.
                Logger.ClearSnmpAlertLogs();
                LoadLogs();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // Window control methods
        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeButton_Click(object sender, RoutedEventArgs e)
        {
            // The button glyph is switched together with the state so it matches the current
            // state.
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
                MaximizeButton.Content = "□"; 
            }
            else
            {
                this.WindowState = WindowState.Maximized;
                MaximizeButton.Content = "❐"; 
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // Double-click to maximize/restore
                this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
            else
            {
                this.DragMove();
            }
        }

        private void ResizeBorder_MouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement elem) return;
            // Edge resizing is only offered in the normal state, not while maximized or minimized.
            if (this.WindowState != WindowState.Normal) return;

            // Each of the eight edge names in the element's Tag maps to its own resize code; a
            // missing or any other Tag gives zero and nothing is sent.
            IntPtr resizeCode = elem.Tag?.ToString() switch
            {
                "Left" => (IntPtr)61441,
                "Right" => (IntPtr)61442,
                "Top" => (IntPtr)61443,
                "TopLeft" => (IntPtr)61444,
                "TopRight" => (IntPtr)61445,
                "Bottom" => (IntPtr)61446,
                "BottomLeft" => (IntPtr)61447,
                "BottomRight" => (IntPtr)61448,
                _ => IntPtr.Zero
            };

            if (resizeCode != IntPtr.Zero)
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                // Hands the resize for the chosen edge to the system by sending the code as a
                // window command to this window's own handle.
                SendMessage(hwnd, 0x0112 /*WM_SYSCOMMAND*/, resizeCode, IntPtr.Zero);
            }
        }
    }
}
