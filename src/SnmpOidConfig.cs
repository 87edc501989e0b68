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
    }
}
