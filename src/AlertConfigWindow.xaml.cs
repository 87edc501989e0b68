/*
 * A WPF dialog that configures an alert for one SNMP walk result. It fills the read-only details
 * and a type-specific guide from the item, then restores any earlier configuration over those
 * defaults. On Save it validates the input and builds a new SnmpOidConfig, exposed through
 * Configuration with DialogResult true. Combo box indexes are cast straight to AlertConditionType
 * and SnmpAlertSound.AlertType, so the item order in each combo must match its enum order. However
 * the window closes, any test sound that is playing is stopped.
 */
using System;
using System.Windows;
using System.Windows.Input;

using Microsoft.Win32;

namespace NORROMEX
{
    public partial class AlertConfigWindow : Window
    {
        private WalkResultItem _item;
        private SnmpOidConfig _existingConfig;
        /// <summary>
        /// Set only by RestoreExistingConfig or BrowseSound_Click; Test_Click and Save_Click pass
        /// it on, and it stays null if no file was chosen.
        /// </summary>
        private string _customSoundPath;

        /// <summary>
        /// Assigned only by a successful Save_Click; after Cancel or closing the window it stays
        /// null.
        /// </summary>
        public SnmpOidConfig Configuration { get; private set; }

        public AlertConfigWindow(WalkResultItem item, SnmpOidConfig existingConfig = null)
        {
            InitializeComponent();
            _item = item;
            _existingConfig = existingConfig;
            // Setting index 0 before restoring triggers AlertTypeCombo_SelectionChanged so the
            // threshold row is shown and labelled even when there is no existing config.
            AlertTypeCombo.SelectedIndex = 0;

            LoadData();
            // Must run after LoadData so a saved alert message replaces the default one LoadData
            // writes.
            RestoreExistingConfig();

            // Stop alert sound when window closes (X button or any method)
            Closed += (_, _) => SnmpAlertSound.Stop();
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void LoadData()
        {
            OidNameText.Text = MibRepository.GetCategoryIcon(_item.Category) + " " + _item.DisplayName;
            OidValueText.Text = "Current: " + _item.Value;
            OidNumberText.Text = _item.Oid;
            TypeText.Text = _item.Syntax + " (" + GetSyntaxDescription(_item.Syntax) + ")";
            CategoryText.Text = MibRepository.GetCategoryIcon(_item.Category) + " " + _item.Category.ToUpper();
            CurrentValueText.Text = _item.Value;
            GuideText.Text = GenerateGuide(_item);

            // Removes leading star characters and spaces, e.g. "⭐ ifInOctets" becomes
            // "ifInOctets"; a null name stays null and the message then reads " alert!".
            var walkDisplayName = _item.DisplayName?.TrimStart('⭐', '★', ' ') ?? _item.DisplayName;
            // Default alert message uses the walk value name
            AlertMessageText.Text = walkDisplayName + " alert!";
        }

        private void RestoreExistingConfig()
        {
            if (_existingConfig == null) return;

            // The stored enum value becomes the combo index, so a reordered combo would restore
            // the wrong condition.
            AlertTypeCombo.SelectedIndex = (int)_existingConfig.AlertType;
            if (!string.IsNullOrEmpty(_existingConfig.ThresholdValue))
                ThresholdText.Text = _existingConfig.ThresholdValue;
            if (!string.IsNullOrEmpty(_existingConfig.AlertMessage))
                AlertMessageText.Text = _existingConfig.AlertMessage;
            SoundCombo.SelectedIndex = (int)_existingConfig.SoundType;
            // Volume is stored as a fraction and the slider works in percent, e.g. 0.75 shows as
            // 75.
            VolumeSlider.Value = _existingConfig.Volume * 100;
            if (!string.IsNullOrEmpty(_existingConfig.CustomSoundPath))
            {
                _customSoundPath = _existingConfig.CustomSoundPath;
                CustomSoundLabel.Text = System.IO.Path.GetFileName(_customSoundPath);
            }
        }

        private string GetSyntaxDescription(string syntax)
        {
            // Checks are case-sensitive and the first match wins, e.g. "Counter32" gives "Counter
            // (always increases)"; an unmatched syntax is returned as is.
            if (string.IsNullOrEmpty(syntax)) return "Unknown type";
            if (syntax.Contains("Integer")) return "Whole number";
            if (syntax.Contains("Gauge")) return "Gauge (can go up/down)";
            if (syntax.Contains("Counter")) return "Counter (always increases)";
            if (syntax.Contains("TimeTicks")) return "Time duration";
            if (syntax.Contains("OctetString") || syntax.Contains("DisplayString")) return "Text string";
            return syntax;
        }

        private string GenerateGuide(WalkResultItem item)
        {
            var guide = "";
            // Lowercasing makes these checks case-insensitive, unlike GetSyntaxDescription; a null
            // syntax becomes "" and reaches the generic guide at the end.
            string syntax = item.Syntax?.ToLower() ?? "";

            if (syntax.Contains("integer"))
            {
                guide += "INTEGER — Whole number value.\n";
                guide += "• Use '>' or '<' to set threshold alerts\n";
                guide += "• Use '=' to match specific status codes\n";
                guide += "• Example: > 70 for high temp warning";
            }
            else if (syntax.Contains("gauge"))
            {
                guide += "GAUGE — Value that goes up and down.\n";
                guide += "• Good for: CPU %, temperature, voltage\n";
                guide += "• Use '>' for high limit (e.g., > 90 for CPU)\n";
                guide += "• Use '<' for low limit (e.g., < 20 for battery)";
            }
            else if (syntax.Contains("counter"))
            {
                guide += "COUNTER — Always-increasing value.\n";
                guide += "• Good for: packet counts, error totals\n";
                guide += "• Use '% increase' to detect traffic spikes\n";
                guide += "• Use '>' for absolute error count threshold";
            }
            else if (syntax.Contains("timetick") || syntax.Contains("time"))
            {
                guide += "TIMETICKS — Uptime / duration.\n";
                guide += "• Value in hundredths of a second\n";
                guide += "• 100 = 1 second, 360000 = 1 hour\n";
                guide += "• Use '<' to detect device reboot (low uptime)";
            }
            else if (syntax.Contains("string") || syntax.Contains("octet"))
            {
                guide += "STRING — Text value.\n";
                guide += "• Use '=' to match specific text\n";
                guide += "• Use '!=' to alert on text change\n";
                guide += "• Good for: hostname, firmware, status text";
            }
            else
            {
                guide += "Monitor this value for changes.\n";
                guide += "• Use 'Value changed' for any change alerts\n";
                guide += "• Use '>' or '<' if numeric";
            }

            // Categories must match exactly in lower case; any other category adds no hint.
            switch (item.Category)
            {
                case "temperature": guide += "\n\n🌡 Temp: Normal 20-45°C. Alert > 60°C."; break;
                case "battery": guide += "\n\n🔋 Battery: 1=unknown 2=onBatt 3=bypass 4=normal 5=overload."; break;
                case "cpu": guide += "\n\n💻 CPU: Range 0-100%. Alert if > 85%."; break;
                case "memory": guide += "\n\n🧠 Memory: Check unit (bytes/KB/%). Alert if > 90%."; break;
                case "network": guide += "\n\n🌐 Network: Use % increase for traffic spikes."; break;
                case "power": guide += "\n\n⚡ Power: Check voltage/watts. Alert on deviation."; break;
            }

            if (!string.IsNullOrEmpty(item.MibEntry?.Description))
            {
                // Long MIB descriptions are cut to their first 120 characters plus "...", keeping
                // the guide short.
                var desc = item.MibEntry.Description.Length > 120
                    ? item.MibEntry.Description.Substring(0, 120) + "..."
                    : item.MibEntry.Description;
                guide += "\n\n📝 " + desc;
            }

            return guide;
        }

        private void AlertTypeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Named controls can still be null if this fires while the XAML is being loaded, so
            // the handler does nothing until they exist.
            if (ThresholdGrid == null) return;
            var type = (AlertConditionType)AlertTypeCombo.SelectedIndex;
            // A value-changed alert compares with the previous reading and needs no threshold, so
            // the input row is hidden.
            ThresholdGrid.Visibility = type == AlertConditionType.ValueChanged ? Visibility.Collapsed : Visibility.Visible;
            if (ThresholdLabel != null)
            {
                ThresholdLabel.Text = type switch
                {
                    AlertConditionType.GreaterThan or AlertConditionType.LessThan => "Threshold value:",
                    AlertConditionType.Equal or AlertConditionType.NotEqual => "Match value:",
                    AlertConditionType.PercentIncrease or AlertConditionType.PercentDecrease => "Percentage %:",
                    _ => "Value:"
                };
            }
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The percentage is truncated, not rounded, e.g. 42.7 shows as "42%".
            if (VolumeText != null) VolumeText.Text = $"{(int)VolumeSlider.Value}%";
        }

        // Test plays the sound currently selected
        private void Test_Click(object sender, RoutedEventArgs e)
        {
            // The combo index is passed as the sound type and the slider is scaled to a 0–1
            // volume, just as Save_Click stores them, so the test matches the saved alert.
            SnmpAlertSound.Play(
                (SnmpAlertSound.AlertType)SoundCombo.SelectedIndex,
                VolumeSlider.Value / 100.0,
                _customSoundPath);
        }

        private void SoundCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CustomSoundGrid == null) return;
            // The file picker row is shown only when the custom-file sound is selected.
            CustomSoundGrid.Visibility = SoundCombo.SelectedIndex == (int)SnmpAlertSound.AlertType.CustomFile ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BrowseSound_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select Alert Sound",
                Filter = "Audio Files|*.wav;*.mp3;*.aac;*.wma;*.flac|All Files|*.*"
            };
            // ShowDialog returns a nullable bool; cancelling leaves any earlier chosen path in
            // place.
            if (dlg.ShowDialog() == true)
            {
                _customSoundPath = dlg.FileName;
                CustomSoundLabel.Text = System.IO.Path.GetFileName(_customSoundPath);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Every condition whose enum value comes after ValueChanged needs a threshold, so this
            // check depends on the enum order.
            if (AlertTypeCombo.SelectedIndex > (int)AlertConditionType.ValueChanged && string.IsNullOrWhiteSpace(ThresholdText.Text))
            {
                MessageBox.Show("Please enter a threshold value.", "Validation", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Rejects a custom-file sound when no file has been chosen or restored.
            if (SoundCombo.SelectedIndex == (int)SnmpAlertSound.AlertType.CustomFile && string.IsNullOrEmpty(_customSoundPath))
            {
                MessageBox.Show("Please select a custom sound file.", "Validation", System.Windows.MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Strip ⭐ prefix and alert condition tag (e.g. > 0) before storing name
            // This prevents ⭐ and " > 0" from accumulating on repeated editing
            var walkDisplayName = _item.DisplayName?.TrimStart('⭐', '★', ' ') ?? _item.DisplayName;

            // Strip any existing alert condition tags appended by previous saves
            if (_existingConfig != null)
            {
                // The tag is built from the previous config, because that is the one whose suffix
                // may already be on the name.
                string conditionTag = HostCardControl.GetAlertConditionTag(_existingConfig);
                // Removes the tag and the space before it as many times as it appears, e.g. "CPU >
                // 85 > 85" with tag "> 85" becomes "CPU".
                while (!string.IsNullOrEmpty(conditionTag)
                    && walkDisplayName.EndsWith(" " + conditionTag))
                    walkDisplayName = walkDisplayName[..^(conditionTag.Length + 1)];
            }

            // The threshold text is stored even when it was hidden for a value-changed alert, and
            // the volume goes back to a fraction.
            Configuration = new SnmpOidConfig
            {
                Name = walkDisplayName,
                Oid = _item.Oid,
                Syntax = _item.Syntax,
                Category = _item.Category,
                AlertType = (AlertConditionType)AlertTypeCombo.SelectedIndex,
                ThresholdValue = ThresholdText.Text,
                AlertMessage = AlertMessageText.Text,
                SoundType = (SnmpAlertSound.AlertType)SoundCombo.SelectedIndex,
                Volume = VolumeSlider.Value / 100.0,
                CustomSoundPath = _customSoundPath
            };

            // A true DialogResult tells the caller of ShowDialog that Configuration now holds the
            // new settings.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // False tells the caller to ignore Configuration, which stays null.
            DialogResult = false;
            Close();
        }
    }
}
