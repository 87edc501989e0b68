using System.Globalization;
using System.Text.Json;

namespace NORROMEX
{
    /// <summary>
    /// Configuration for an SNMP OID to monitor
    /// </summary>
    public class SnmpOidConfig
    {
        public string Name { get; set; }
        public string Oid { get; set; }
        public string Syntax { get; set; }
        public string Category { get; set; }
        public AlertConditionType AlertType { get; set; }
        public string ThresholdValue { get; set; }
        public string AlertMessage { get; set; }
        
        // Alert sound settings
        public SnmpAlertSound.AlertType SoundType { get; set; } = SnmpAlertSound.AlertType.SoftBeep;
        public double Volume { get; set; } = 0.5;
        public string CustomSoundPath { get; set; }

        /// <summary>
        /// Whether this rule holds for a newly polled value, given the value of the poll before it
        /// (null before the first poll). Thresholds and percentages compare numbers; = and != compare text.
        /// </summary>
        public bool IsTriggered(string value, string? lastValue)
        {
            bool isNumber = TryNumber(value, out double current);
            bool hasThreshold = TryNumber(ThresholdValue, out double threshold);
            // Requiring last > 0 avoids dividing by zero; a previous value of 0 or below never
            // triggers the percentage rules.
            bool hasLast = TryNumber(lastValue, out double last) && last > 0;

            return AlertType switch
            {
                AlertConditionType.ValueChanged => lastValue != null && value != lastValue,
                AlertConditionType.GreaterThan => isNumber && hasThreshold && current > threshold,
                AlertConditionType.LessThan => isNumber && hasThreshold && current < threshold,
                AlertConditionType.Equal => value.Trim() == ThresholdValue?.Trim(),
                AlertConditionType.NotEqual => value.Trim() != ThresholdValue?.Trim(),
                AlertConditionType.PercentIncrease => isNumber && hasThreshold && hasLast && (current - last) / last * 100 >= threshold,
                AlertConditionType.PercentDecrease => isNumber && hasThreshold && hasLast && (last - current) / last * 100 >= threshold,
                _ => false
            };
        }

        private static bool TryNumber(string? text, out double number) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>
    /// Alert conditions, in the order of AlertConfigWindow's AlertTypeCombo
    /// </summary>
    public enum AlertConditionType
    {
        /// <summary>
        /// Values are matched to the combo by position; reorder both together.
        /// </summary>
        ValueChanged,
        GreaterThan,
        LessThan,
        Equal,
        NotEqual,
        PercentIncrease,
        PercentDecrease
    }
}
