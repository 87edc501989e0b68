using NORROMEX;
using Xunit;

namespace NORROMEX.Tests
{
    public class MibTests
    {
        /// <summary>
        /// Covers a scalar, a table with its entry and column, a multi-arc assignment, a parent on
        /// the next line, a parent from a standard MIB and a parent nobody defines.
        /// </summary>
        private const string TestMib = """
            NORROMEX-TEST-MIB DEFINITIONS ::= BEGIN
            testRoot OBJECT IDENTIFIER ::= { enterprises 99999 }
            probeTemp OBJECT-TYPE
                SYNTAX      Integer32
                MAX-ACCESS  read-only
                STATUS      current
                DESCRIPTION "Temperature of the
                            probe in Celsius."
                ::= { testRoot 1 }
            portTable OBJECT-TYPE
                SYNTAX      SEQUENCE OF PortEntry
                MAX-ACCESS  not-accessible
                STATUS      current
                DESCRIPTION "Ports"
                ::= { testRoot 2 }
            portEntry OBJECT-TYPE
                SYNTAX      PortEntry
                MAX-ACCESS  not-accessible
                STATUS      current
                DESCRIPTION "A port"
                INDEX       { portIndex }
                ::= { portTable 1 }
            portSpeed OBJECT-TYPE
                SYNTAX      Gauge32
                MAX-ACCESS  read-only
                STATUS      current
                DESCRIPTION
                    "Speed of the port,
                    in bits per second."
                ::= { portEntry 2 }
            deepName OBJECT-TYPE
                SYNTAX      DisplayString
                MAX-ACCESS  read-only
                STATUS      current
                DESCRIPTION "Name under a multi-level assignment"
                ::= { enterprises 99999 5 1 }
            vendorRoot OBJECT IDENTIFIER ::= { enterprises 99999 9 }
            vendorSensors OBJECT IDENTIFIER
                ::= { vendorRoot 2 }
            vlanColumn OBJECT IDENTIFIER ::= { dot1qVlanCurrentEntry 4 }
            orphanNode OBJECT IDENTIFIER ::= { moduleNotLoaded 3 }
            END
            """;

        [Fact]
        public void ParserResolvesScalarsTablesAndDeepAssignmentsAndSurvivesJson()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string mibPath = Path.Combine(dir, "NORROMEX-TEST-MIB.my");
            File.WriteAllText(mibPath, TestMib);

            var parser = new MibParser();
            var entries = parser.Parse(mibPath);

            // enterprises is 1.3.6.1.4.1, so { testRoot 1 } becomes 1.3.6.1.4.1.99999.1.
            Assert.Equal("1.3.6.1.4.1.99999.1", entries["probeTemp"].FullOid);
            Assert.True(entries["probeTemp"].IsScalar);
            // Descriptions spread over several lines are joined with single spaces.
            Assert.Equal("Temperature of the probe in Celsius.", entries["probeTemp"].Description);
            Assert.False(entries["portTable"].IsScalar);
            Assert.Equal("1.3.6.1.4.1.99999.2.1.2", entries["portSpeed"].FullOid);
            // A column under a table entry is not a scalar.
            Assert.False(entries["portSpeed"].IsScalar);
            Assert.Equal("Speed of the port, in bits per second.", entries["portSpeed"].Description);
            // Every arc after the parent is appended: 99999, then 5, then 1.
            Assert.Equal("1.3.6.1.4.1.99999.5.1", entries["deepName"].FullOid);
            // The assignment sits on the line after the name and still resolves through
            // vendorRoot.
            Assert.Equal("1.3.6.1.4.1.99999.9.2", entries["vendorSensors"].FullOid);
            // dot1qVlanCurrentEntry is not defined in this file, so its OID must come from the
            // MIBs already known to the parser.
            Assert.Equal("1.3.6.1.2.1.17.7.1.4.2.1.4", entries["vlanColumn"].FullOid);
            // An undefined parent leaves FullOid empty instead of failing the whole parse.
            Assert.Empty(entries["orphanNode"].FullOid!);
            // GET adds .0 to scalars only; columns are returned as they are, and unknown names
            // give null.
            Assert.Equal("1.3.6.1.4.1.99999.1.0", parser.GetOidForGet("probeTemp"));
            Assert.Equal("1.3.6.1.4.1.99999.2.1.2", parser.GetOidForGet("portSpeed"));
            Assert.Null(parser.GetOidForGet("noSuchObject"));

            string jsonPath = Path.Combine(dir, "NORROMEX-TEST-MIB.json");
            // The JSON round trip must keep FullOid, Description and IsScalar.
            parser.SaveAsJson(jsonPath);
            var loaded = MibParser.LoadFromJson(jsonPath);
            Assert.Equal(entries["portSpeed"].FullOid, loaded["portSpeed"].FullOid);
            Assert.Equal(entries["probeTemp"].Description, loaded["probeTemp"].Description);
            Assert.True(loaded["probeTemp"].IsScalar);
        }

        [Fact]
        public void RepositoryFindsOidsExactWithInstanceAndInTables()
        {
            MibRepository.LoadAllOids();

            Assert.Equal("sysName", MibRepository.GetByOid("1.3.6.1.2.1.1.5")?.Name);
            // Lookups accept the bare OID, the .0 instance and a table row: ifOperStatus is
            // 1.3.6.1.2.1.2.2.1.8 plus index 3.
            Assert.Equal("sysName", MibRepository.GetByOid("1.3.6.1.2.1.1.5.0")?.Name);
            Assert.Equal("ifOperStatus", MibRepository.GetByOid("1.3.6.1.2.1.2.2.1.8.3")?.Name);
            Assert.Equal("dot1qPvid", MibRepository.GetByOid("1.3.6.1.2.1.17.7.1.4.5.1.1.3")?.Name);
            // No loaded entry is a prefix of this OID, so the result is null.
            Assert.Null(MibRepository.GetByOid("1.3.6.1.4.1.99999.42.7"));
        }

        [Fact]
        public void RepositoryTranslatesEnumsAndDetectsCategories()
        {
            // Enum values come back as "name (number)"; a number outside the enum, or an object
            // with no enum, gives null.
            Assert.Equal("down (2)", MibRepository.TranslateValue("1.3.6.1.2.1.2.2.1.8.3", "2"));
            Assert.Null(MibRepository.TranslateValue("1.3.6.1.2.1.2.2.1.8.3", "42"));
            Assert.Null(MibRepository.TranslateValue("1.3.6.1.2.1.1.5.0", "2"));

            // A name holding both words must be filed under temperature, not battery.
            Assert.Equal("temperature", MibRepository.DetectCategory("upsBatteryTemperature", ""));
            Assert.Equal("battery", MibRepository.DetectCategory("upsBatteryStatus", ""));
            Assert.Equal("network", MibRepository.DetectCategory("ifInOctets", "Bytes received on the interface"));
            Assert.Equal("general", MibRepository.DetectCategory("sysName", "System name"));
        }

        [Fact]
        public void SavedCustomOidIsFoundAfterReload()
        {
            MibRepository.SaveCustomOid("probeHumidity", "1.3.6.1.4.1.99999.7.0", "Integer32");

            // forceReload rebuilds the table, so the custom OID has to come back from what
            // SaveCustomOid stored.
            MibRepository.LoadAllOids(forceReload: true);

            Assert.Equal("probeHumidity", MibRepository.GetByOid("1.3.6.1.4.1.99999.7.0")?.Name);
        }
    }
}
