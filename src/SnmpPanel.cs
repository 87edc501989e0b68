/*
 * A panel that starts hidden shows SNMP text output and keeps a per-IP walk counter and the last
 * walk results. StreamOutput raises each counter by the number of streamed lines, AddWalkResult
 * replaces it with the final success count, and both raise WalkCounterChanged.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace NORROMEX
{
    public partial class SnmpPanel : UserControl
    {
        public event Action<string, int>? WalkCounterChanged;
        private Dictionary<string, List<SnmpResult>> _walkResults = new();
        private Dictionary<string, int> _walkCounters = new();
        public SnmpPanel()
        {
            InitializeComponent();
            Visibility = System.Windows.Visibility.Collapsed;
        }

        public void ShowPanel() => Visibility = System.Windows.Visibility.Visible;
        public void HidePanel() => Visibility = System.Windows.Visibility.Collapsed;

        private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => HidePanel();

        private void Write(string text)
        {
            OutputText.AppendText(text.EndsWith('\n') ? text : text + "\n");
            OutputText.ScrollToEnd();
        }

        private void Write(string ip, string text) => Write(text.Contains(ip) ? text : $"[{ip}] {text.TrimStart('\n')}");

        public void AddHost(string ip)
        {
            if (!_walkCounters.ContainsKey(ip))
                _walkCounters[ip] = 0;
        }

        public void RemoveHost(string ip)
        {
            _walkResults.Remove(ip);
            _walkCounters.Remove(ip);
        }

        /// <summary>
        /// Only the counters are cleared, so GetWalkResults still returns earlier walks.
        /// </summary>
        public void ClearAll()
        {
            // Keep walk results
            _walkCounters.Clear();
        }

        public void ClearEverything()
        {
            _walkResults.Clear();
            _walkCounters.Clear();
            OutputText.Clear();
        }

        public void AddWalkResult(string ip, List<SnmpResult> results)
        {
            _walkResults[ip] = results;
            // Only successful entries are counted, so a walk's trailing time-limit marker does not
            // raise the count.
            var count = results.Count(r => r.Success);
            _walkCounters[ip] = count;
            WalkCounterChanged?.Invoke(ip, count);
        }

        public List<SnmpResult>? GetWalkResults(string ip)
        {
            return _walkResults.TryGetValue(ip, out var results) ? results : null;
        }

        public void AppendOutput(string ip, string text) => Write(ip, text);
        public void UpdateProgress(string ip, string text) => Write(ip, text);
        public void SetWalkProgress(bool active) =>
            WalkProgress.Visibility = active ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        public void StreamOutput(string ip, string text)
        {
            if (!_walkCounters.ContainsKey(ip))
                _walkCounters[ip] = 0;
            // Each non-empty line adds one to the counter. A WalkAsync delta of three lines with a
            // trailing newline adds three.
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            _walkCounters[ip] += lines.Length;
            WalkCounterChanged?.Invoke(ip, _walkCounters[ip]);
            Write(text);
        }

        public int GetWalkCount(string ip) =>
            _walkCounters.TryGetValue(ip, out var c) ? c : 0;

        /// <summary>
        /// Returns a copy, so callers cannot change the panel's counters.
        /// </summary>
        public Dictionary<string, int> GetAllCounters() => new(_walkCounters);
    }
}
