using NORROMEX;
using Xunit;

namespace NORROMEX.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void AlertAndClearLinesWithQuotesAndCommasRoundTripThroughTheCsv()
        {
            // The CSV is shared static state; clearing it first keeps earlier lines out of the
            // Single checks.
            Logger.ClearSnmpAlertLogs();

            Logger.LogSnmpAlert("10.0.0.5", "core-sw", "probe \"A\", rack 2", "Too \"hot\", act now", "75");
            Logger.LogSnmpClear("10.0.0.5", "core-sw", "probe \"A\", rack 2", "Back to \"normal\", ok");

            var logs = Logger.GetSnmpAlertLogs();
            // Quotes and commas inside fields must survive the CSV quoting, and an alert's value
            // is appended to its details as " (Value: 75)".
            var alert = Assert.Single(logs, l => l.Status == "ALERT");
            Assert.Equal("probe \"A\", rack 2", alert.OidName);
            Assert.Equal("Too \"hot\", act now (Value: 75)", alert.Details);
            Assert.Equal("10.0.0.5", alert.IPAddress);
            var clear = Assert.Single(logs, l => l.Status == "CLEAR");
            Assert.Equal("Back to \"normal\", ok", clear.Details);
        }

        [Fact]
        public void WithASessionLinesGoToTheSessionAndNotTheCsv()
        {
            Logger.ClearSnmpAlertLogs();
            var session = new SessionManager.SessionData();
            // While a session is set, writes and reads go to the session instead of the CSV.
            Logger.SetSession(session);
            try
            {
                Logger.LogSnmpAlert("10.0.0.6", "ups", "battery", "On battery", "2");
                Logger.LogConfig("MODIFY", "10.0.0.6", "Renamed");
                Assert.Single(Logger.GetSnmpAlertLogs());
            }
            finally
            {
                // Cleared in finally so later tests write to the CSV again even if an assert
                // fails.
                Logger.ClearSession();
            }

            Assert.Equal("battery", Assert.Single(session.SnmpAlertLogs).OidName);
            Assert.Equal("Renamed", Assert.Single(session.ConfigLogs).Details);
            Assert.Empty(Logger.GetSnmpAlertLogs());
        }

        [Fact]
        public void ExportCopiesTheLogAndClearEmptiesIt()
        {
            Logger.ClearSnmpAlertLogs();
            Logger.LogSnmpAlert("10.0.0.7", "probe", "temp", "Hot", "80");
            string export = Path.Combine(Directory.CreateTempSubdirectory().FullName, "alerts.csv");

            Logger.ExportSnmpAlertLogs(export);
            Logger.ClearSnmpAlertLogs();

            var lines = File.ReadAllLines(export);
            Assert.Equal("Timestamp,IPAddress,HostName,OidName,Status,Details", lines[0]);
            // In the expected row the IP and status are bare, text fields are quoted, and the
            // value is folded into the details.
            Assert.Contains("10.0.0.7,\"probe\",\"temp\",ALERT,\"Hot (Value: 80)\"", lines[1]);
            Assert.Empty(Logger.GetSnmpAlertLogs());
        }
    }
}
