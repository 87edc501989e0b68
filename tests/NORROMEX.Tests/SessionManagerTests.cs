using NORROMEX;
using Xunit;

namespace NORROMEX.Tests
{
    public class SessionManagerTests
    {
        [Fact]
        public void SavedSessionLoadsBackWithHostsAndSnmpHosts()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "lab.slmch");
            var session = new SessionManager.SessionData
            {
                Hosts = { new SessionManager.HostData { IP = "10.0.0.1", Name = "core", X = 15, Y = 150, GroupId = 2, ZIndex = 3 } },
                SnmpModeEnabled = true,
                SnmpHosts =
                {
                    new SessionManager.SnmpHostData
                    {
                        IP = "10.0.0.1",
                        Config = { Version = 0, Community = "lab" },
                        Oids = { new SessionManager.SnmpOidData { Name = "sysName", Oid = "1.3.6.1.2.1.1.5.0" } },
                        OidConfigs = { new SessionManager.SnmpOidConfigData { Oid = "1.3.6.1.2.1.1.3.0", AlertType = 2, ThresholdValue = "6000" } },
                        WalkResults = { new SessionManager.SnmpWalkResultData { Oid = "1.3.6.1.2.1.1.5.0", Value = "core", DataType = "OctetString" } }
                    }
                }
            };

            SessionManager.SaveSession(session, path);
            var loaded = SessionManager.LoadSession(path)!;

            // Saving with a path records it for later saves that are given no path.
            Assert.Equal(path, SessionManager.LastSavedPath);
            var host = Assert.Single(loaded.Hosts);
            Assert.Equal(("10.0.0.1", "core", 15.0, 150.0, 2, 3), (host.IP, host.Name, host.X, host.Y, host.GroupId, host.ZIndex));
            Assert.True(loaded.SnmpModeEnabled);
            var snmp = Assert.Single(loaded.SnmpHosts);
            Assert.Equal((0, "lab"), (snmp.Config.Version, snmp.Config.Community));
            Assert.Equal("1.3.6.1.2.1.1.5.0", Assert.Single(snmp.Oids).Oid);
            Assert.Equal(("1.3.6.1.2.1.1.3.0", 2, "6000"), (snmp.OidConfigs[0].Oid, snmp.OidConfigs[0].AlertType, snmp.OidConfigs[0].ThresholdValue));
            Assert.Equal("core", Assert.Single(snmp.WalkResults).Value);
        }

        [Fact]
        public void MissingFileAndMissingPathAreRefused()
        {
            // A missing file throws instead of returning null.
            Assert.Throws<FileNotFoundException>(() => SessionManager.LoadSession(Path.Combine(Path.GetTempPath(), "no-such-session.slmch")));

            // With no path given and no LastSavedPath, SaveSession must refuse rather than pick a
            // file.
            SessionManager.LastSavedPath = null;
            Assert.Throws<InvalidOperationException>(() => SessionManager.SaveSession(new SessionManager.SessionData()));
        }
    }
}
