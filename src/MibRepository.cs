using System.Text.Json;

namespace NORROMEX;

/// <summary>
/// Manages shared MIB database storage in AppData.
/// MIB files persist across app updates and are shared by all widgets.
/// </summary>
public static class MibRepository
{
    private static readonly string MibFolderPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORROMEX", "MIB");
    private static readonly string BundledMibFolder = System.IO.Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "MIB");
    private static readonly string CustomOidsFile = System.IO.Path.Combine(MibFolderPath, "CUSTOM-oids.json");
    private static readonly string ReadmeFile = System.IO.Path.Combine(MibFolderPath, "README.txt");
    private static bool _mibsLoaded;
    private static Dictionary<string, MibParser.MibEntry> _cachedOids = new();
    private static Dictionary<string, MibParser.MibEntry> _oidIndex = new(); // fast O(1) lookup by OID string

    /// <summary>Ensures the MIB folder and CUSTOM-oids.json exist</summary>
    public static void EnsureFolderExists()
    {
        System.IO.Directory.CreateDirectory(MibFolderPath);
        SeedBundledMibs();

        if (!System.IO.File.Exists(ReadmeFile))
        {
            System.IO.File.WriteAllText(ReadmeFile,
                "NORROMEX MIB FOLDER\r\n" +
                "=====================\r\n\r\n" +
                "Place your MIB files here:\r\n" +
                "- .my files (RFC format)\r\n" +
                "- .mib files\r\n" +
                "- .txt files (MIB syntax)\r\n\r\n" +
                "Files will be auto-parsed when using 'Walk & Select OID'.\r\n\r\n" +
                "Standard MIBs (SNMPv2-SMI, SNMPv2-MIB, HOST-RESOURCES-MIB, UPS-MIB,\r\n" +
                "IP-MIB, BRIDGE-MIB, IANA-ENTERPRISE-NUMBERS) are bundled and auto-seeded.\r\n" +
                "Upload vendor-specific MIBs (Cisco, Netgear, APC, Eaton, etc.)\r\n" +
                "to add full OID name resolution.\r\n\r\n" +
                "CUSTOM OIDs:\r\n" +
                "- Discovered OIDs are auto-saved to CUSTOM-oids.json\r\n" +
                "- Do not edit CUSTOM-oids.json manually");
        }

        if (!System.IO.File.Exists(CustomOidsFile))
            System.IO.File.WriteAllText(CustomOidsFile, "[]");
    }

    private static void SeedBundledMibs()
    {
        if (!System.IO.Directory.Exists(BundledMibFolder)) return;
        foreach (var pattern in new[] { "*.my", "*.mib", "*.txt" })
        {
            foreach (var src in System.IO.Directory.GetFiles(BundledMibFolder, pattern))
            {
                try
                {
                    var dest = System.IO.Path.Combine(MibFolderPath, System.IO.Path.GetFileName(src));
                    var srcInfo = new System.IO.FileInfo(src);
                    var dstInfo = new System.IO.FileInfo(dest);
                    if (!dstInfo.Exists || srcInfo.LastWriteTimeUtc > dstInfo.LastWriteTimeUtc)
                        System.IO.File.Copy(src, dest, overwrite: true);
                }
                catch { }
            }
        }
    }

    /// <summary>Gets the shared MIB folder path</summary>
    public static string GetMibFolder() => MibFolderPath;

    /// <summary>Gets all MIB file names</summary>
    public static List<string> GetAvailableMibFiles()
    {
        EnsureFolderExists();
        if (!System.IO.Directory.Exists(MibFolderPath)) return [];
        return System.IO.Directory.GetFiles(MibFolderPath, "*.*").
            Where(f => f != ReadmeFile).
            Where(f => f.EndsWith(".my", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".mib", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)).
            Select(System.IO.Path.GetFileName).ToList()!;
    }

    /// <summary>Loads and caches all OIDs from all MIB files (fully resolves Object Identifier refs)</summary>
    public static Dictionary<string, MibParser.MibEntry> LoadAllOids(bool forceReload = false)
    {
        if (_mibsLoaded && !forceReload && _cachedOids.Count > 0) return _cachedOids;
        _cachedOids.Clear();

        var parser = new MibParser();
        parser.Reset();

        foreach (string fileName in GetAvailableMibFiles())
        {
            try
            {
                string fullPath = System.IO.Path.Combine(MibFolderPath, fileName);
                parser.ParseFile(fullPath);
            }
            catch (Exception ex) { Logger.LogConfig("MIB PARSE ERROR", fileName, ex.Message); }
        }

        // Merge — only keep fully resolved entries with valid numeric OIDs
        foreach (var kv in parser.ResolveOids().Where(e => !string.IsNullOrEmpty(e.Value.FullOid)))
            _cachedOids[kv.Key] = kv.Value;

        LoadCustomOids();
        RebuildOidIndex();
        _mibsLoaded = true;
        return _cachedOids;
    }

    /// <summary>Rebuild O(1) OID index from loaded entries</summary>
    private static void RebuildOidIndex()
    {
        _oidIndex.Clear();
        foreach (var entry in _cachedOids.Values)
        {
            if (!string.IsNullOrEmpty(entry.FullOid))
                _oidIndex[entry.FullOid] = entry;
        }
        SeedStandardOids();
    }

    internal static void AddStandardOid(string oid, string name, string syntax, string desc, string cat = "general", bool isScalar = true)
    {
        var entry = new MibParser.MibEntry { Name = name, FullOid = oid, Syntax = syntax, IsObjectType = true, IsScalar = isScalar, Description = desc };
        _oidIndex[oid] = entry;
        _cachedOids.TryAdd(name, entry);
    }

    private static void SeedStandardOids()
    {
        // SNMPv2-MIB::system
        AddStandardOid("1.3.6.1.2.1.1.1",   "sysDescr",              "DisplayString",   "System description");
        AddStandardOid("1.3.6.1.2.1.1.2",   "sysObjectID",           "OBJECT IDENTIFIER","Vendor OID");
        AddStandardOid("1.3.6.1.2.1.1.3",   "sysUpTime",             "TimeTicks",       "Uptime in hundredths of a second");
        AddStandardOid("1.3.6.1.2.1.1.4",   "sysContact",            "DisplayString",   "Contact person");
        AddStandardOid("1.3.6.1.2.1.1.5",   "sysName",               "DisplayString",   "System name (hostname)");
        AddStandardOid("1.3.6.1.2.1.1.6",   "sysLocation",           "DisplayString",   "Physical location");
        AddStandardOid("1.3.6.1.2.1.1.7",   "sysServices",           "INTEGER",         "Services offered (layer bitmask)");

        // IF-MIB::interfaces
        AddStandardOid("1.3.6.1.2.1.2.1",   "ifNumber",              "INTEGER",         "Number of network interfaces", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.1","ifIndex",               "INTEGER",         "Interface index", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.2","ifDescr",               "DisplayString",   "Interface description", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.3","ifType",                "INTEGER",         "Interface type", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.4","ifMtu",                 "INTEGER",         "Maximum transmission unit", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.5","ifSpeed",               "Gauge32",         "Interface speed (bps)", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.6","ifPhysAddress",         "PhysAddress",     "MAC address", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.7","ifAdminStatus",         "INTEGER",         "Admin status (1=up 2=down 3=testing)", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.8","ifOperStatus",          "INTEGER",         "Operational status (1=up 2=down)", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.10","ifInOctets",           "Counter32",       "Bytes received", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.11","ifInUcastPkts",        "Counter32",       "Unicast packets in", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.13","ifInDiscards",         "Counter32",       "Inbound discards", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.14","ifInErrors",           "Counter32",       "Inbound errors", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.16","ifOutOctets",          "Counter32",       "Bytes sent", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.17","ifOutUcastPkts",       "Counter32",       "Unicast packets out", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.19","ifOutDiscards",        "Counter32",       "Outbound discards", "network");
        AddStandardOid("1.3.6.1.2.1.2.2.1.20","ifOutErrors",          "Counter32",       "Outbound errors", "network");

        // IP-MIB
        AddStandardOid("1.3.6.1.2.1.4.1",   "ipForwarding",          "INTEGER",         "IP forwarding (1=forwarding 2=not)", "network");
        AddStandardOid("1.3.6.1.2.1.4.2",   "ipDefaultTTL",          "INTEGER",         "Default TTL for outgoing packets", "network");
        AddStandardOid("1.3.6.1.2.1.4.3",   "ipInReceives",          "Counter32",       "Total IP packets received", "network");
        AddStandardOid("1.3.6.1.2.1.4.4",   "ipInHdrErrors",         "Counter32",       "IP header errors", "network");
        AddStandardOid("1.3.6.1.2.1.4.5",   "ipInAddrErrors",        "Counter32",       "IP address errors", "network");
        AddStandardOid("1.3.6.1.2.1.4.6",   "ipForwDatagrams",       "Counter32",       "IP datagrams forwarded", "network");
        AddStandardOid("1.3.6.1.2.1.4.9",   "ipInDelivers",          "Counter32",       "IP packets delivered locally", "network");
        AddStandardOid("1.3.6.1.2.1.4.10",  "ipOutRequests",         "Counter32",       "IP packets sent", "network");
        AddStandardOid("1.3.6.1.2.1.4.11",  "ipOutDiscards",         "Counter32",       "IP output discards", "network");
        AddStandardOid("1.3.6.1.2.1.4.12",  "ipOutNoRoutes",         "Counter32",       "IP no route found", "network");
        AddStandardOid("1.3.6.1.2.1.4.13",  "ipReasmTimeout",        "INTEGER",         "IP reassembly timeout", "network");
        AddStandardOid("1.3.6.1.2.1.4.20.1.1","ipAdEntAddr",         "IpAddress",       "IP address entry", "network");
        AddStandardOid("1.3.6.1.2.1.4.20.1.2","ipAdEntIfIndex",       "INTEGER",         "IP address interface index", "network");
        AddStandardOid("1.3.6.1.2.1.4.20.1.3","ipAdEntNetMask",       "IpAddress",       "Subnet mask", "network");
        AddStandardOid("1.3.6.1.2.1.4.21.1.1","ipRouteDest",          "IpAddress",       "Route destination", "network");
        AddStandardOid("1.3.6.1.2.1.4.21.1.7","ipRouteNextHop",       "IpAddress",       "Next hop gateway", "network");
        AddStandardOid("1.3.6.1.2.1.4.22.1.2","ipNetToMediaPhysAddress","PhysAddress",   "ARP MAC address", "network");
        AddStandardOid("1.3.6.1.2.1.4.22.1.3","ipNetToMediaNetAddress","IpAddress",      "ARP IP address", "network");

        // ICMP-MIB
        AddStandardOid("1.3.6.1.2.1.5.1",   "icmpInMsgs",            "Counter32",       "ICMP messages received", "network");
        AddStandardOid("1.3.6.1.2.1.5.2",   "icmpInErrors",          "Counter32",       "ICMP errors received", "network");
        AddStandardOid("1.3.6.1.2.1.5.8",   "icmpInEchos",           "Counter32",       "ICMP echo requests received (ping)", "network");
        AddStandardOid("1.3.6.1.2.1.5.14",  "icmpOutMsgs",           "Counter32",       "ICMP messages sent", "network");

        // TCP-MIB
        AddStandardOid("1.3.6.1.2.1.6.5",   "tcpActiveOpens",        "Counter32",       "TCP active connections opened", "network");
        AddStandardOid("1.3.6.1.2.1.6.6",   "tcpPassiveOpens",       "Counter32",       "TCP passive connections opened", "network");
        AddStandardOid("1.3.6.1.2.1.6.9",   "tcpCurrEstab",          "Gauge32",         "TCP connections currently open", "network");
        AddStandardOid("1.3.6.1.2.1.6.10",  "tcpInSegs",             "Counter32",       "TCP segments received", "network");
        AddStandardOid("1.3.6.1.2.1.6.11",  "tcpOutSegs",            "Counter32",       "TCP segments sent", "network");
        AddStandardOid("1.3.6.1.2.1.6.12",  "tcpRetransSegs",        "Counter32",       "TCP retransmitted segments", "network");

        // UDP-MIB
        AddStandardOid("1.3.6.1.2.1.7.1",   "udpInDatagrams",        "Counter32",       "UDP datagrams received", "network");
        AddStandardOid("1.3.6.1.2.1.7.2",   "udpNoPorts",            "Counter32",       "UDP to port with no listener", "network");
        AddStandardOid("1.3.6.1.2.1.7.3",   "udpInErrors",           "Counter32",       "UDP receive errors", "network");
        AddStandardOid("1.3.6.1.2.1.7.4",   "udpOutDatagrams",       "Counter32",       "UDP datagrams sent", "network");

        // SNMP-MIB
        AddStandardOid("1.3.6.1.2.1.11.1",  "snmpInPkts",            "Counter32",       "SNMP packets received");
        AddStandardOid("1.3.6.1.2.1.11.2",  "snmpOutPkts",           "Counter32",       "SNMP packets sent");
        AddStandardOid("1.3.6.1.2.1.11.3",  "snmpInBadVersions",     "Counter32",       "SNMP wrong version packets");

        // UPS-MIB
        AddStandardOid("1.3.6.1.2.1.33.1.1.1","upsIdentManufacturer", "DisplayString",   "UPS manufacturer name", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.1.2","upsIdentModel",        "DisplayString",   "UPS model name", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.1.3","upsIdentUPSSoftwareVersion","DisplayString","UPS firmware version", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.1.4","upsIdentAgentSoftwareVersion","DisplayString","Agent software version", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.1.5","upsIdentName",         "DisplayString",   "UPS name", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.2.1","upsBatteryStatus",     "INTEGER",         "Battery status (1=unk 2=normal 3=low 4=depleted)", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.2.2","upsSecondsOnBattery",  "INTEGER",         "Seconds on battery power", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.2.3","upsEstimatedMinutesRemaining","INTEGER",  "Estimated minutes remaining", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.2.4","upsEstimatedChargeRemaining","INTEGER",   "Battery charge percent (%)", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.2.5","upsBatteryVoltage",    "INTEGER",         "Battery voltage (0.1V)", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.2.6","upsBatteryCurrent",    "INTEGER",         "Battery current (0.1A)", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.2.7","upsBatteryTemperature","INTEGER",         "Battery temperature (Celsius)", "temperature");
        AddStandardOid("1.3.6.1.2.1.33.1.3.1","upsInputLineBads",    "Counter32",       "Input line disturbances", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.3.2","upsInputNumLines",    "INTEGER",         "Number of input lines", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.3.3.1.2","upsInputFrequency","INTEGER",          "Input frequency (0.1 Hz)", "battery", false);
        AddStandardOid("1.3.6.1.2.1.33.1.3.3.1.3","upsInputVoltage",  "INTEGER",          "Input voltage (RMS Volts)", "battery", false);
        AddStandardOid("1.3.6.1.2.1.33.1.3.3.1.4","upsInputCurrent",  "INTEGER",          "Input current (0.1 A)", "battery", false);
        AddStandardOid("1.3.6.1.2.1.33.1.3.3.1.5","upsInputTruePower","INTEGER",          "Input true power (Watts)", "battery", false);
        AddStandardOid("1.3.6.1.2.1.33.1.4.1","upsOutputSource",      "INTEGER",         "Output source (1=other 2=none 3=normal 4=bypass 5=battery 6=booster 7=reducer)", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.4.2","upsOutputFrequency",   "INTEGER",         "Output frequency (0.1 Hz)", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.4.3","upsOutputNumLines",    "INTEGER",         "Number of output lines", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.4.4.1.2","upsOutputVoltage",  "INTEGER",         "Output voltage (RMS Volts)", "battery", false);
        AddStandardOid("1.3.6.1.2.1.33.1.4.4.1.3","upsOutputCurrent",  "INTEGER",         "Output current (0.1 A)", "battery", false);
        AddStandardOid("1.3.6.1.2.1.33.1.4.4.1.4","upsOutputPower",    "INTEGER",         "Output power (Watts)", "battery", false);
        AddStandardOid("1.3.6.1.2.1.33.1.4.4.1.5","upsOutputPercentLoad","INTEGER",       "Output load percent (%)", "battery", false);
        AddStandardOid("1.3.6.1.2.1.33.1.5.1","upsBypassFrequency",   "INTEGER",         "Bypass frequency (0.1 Hz)", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.5.2","upsBypassNumLines",    "INTEGER",         "Number of bypass lines", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.6.1","upsAlarmsPresent",     "Gauge32",         "Number of active alarms", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.7.1","upsTestId",            "OBJECT IDENTIFIER","Test identifier", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.7.3","upsTestResultsSummary","INTEGER",         "Test result (1=done-pass 2=done-warning 3=done-error 4=aborted 5=in-progress 6=no-test)", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.8.1","upsShutdownType",      "INTEGER",         "Shutdown type (1=output 2=system)", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.9.1","upsConfigInputVoltage","INTEGER",          "Nominal input voltage", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.9.2","upsConfigInputFreq",   "INTEGER",         "Nominal input frequency", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.9.3","upsConfigOutputVoltage","INTEGER",         "Nominal output voltage", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.9.4","upsConfigOutputFreq",   "INTEGER",         "Nominal output frequency", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.9.5","upsConfigOutputVA",    "INTEGER",         "Nominal VA rating", "battery");
        AddStandardOid("1.3.6.1.2.1.33.1.9.6","upsConfigOutputPower", "INTEGER",         "Nominal output power (Watts)", "battery");

        // HOST-RESOURCES-MIB (real RAM and CPU for Windows/Linux agents)
        AddStandardOid("1.3.6.1.2.1.25.1.1", "hrSystemUptime",        "TimeTicks",       "Host uptime", "general");
        AddStandardOid("1.3.6.1.2.1.25.1.2", "hrSystemDate",           "DateAndTime",     "Host date and time", "general");
        AddStandardOid("1.3.6.1.2.1.25.1.5", "hrSystemNumUsers",       "Gauge32",         "Number of users logged in", "general");
        AddStandardOid("1.3.6.1.2.1.25.1.6", "hrSystemProcesses",      "Gauge32",         "Number of running processes", "cpu");
        AddStandardOid("1.3.6.1.2.1.25.2.2", "hrMemorySize",           "INTEGER",         "Total physical memory (KB)", "memory");
        AddStandardOid("1.3.6.1.2.1.25.3.3.1.2", "hrProcessorLoad",    "INTEGER",         "CPU load percent (%)", "cpu");

        // BRIDGE-MIB / IEEE-802-DOT1-BRIDGE-MIB (RSTP, MSTP, STP, VLANs, MAC learning)
        AddStandardOid("1.3.6.1.2.1.17.1.1",  "dot1dBaseBridgeAddress",   "MacAddress",   "Bridge MAC address", "network");
        AddStandardOid("1.3.6.1.2.1.17.1.2",  "dot1dBaseNumPorts",        "INTEGER",      "Number of ports", "network");
        AddStandardOid("1.3.6.1.2.1.17.1.4.1.1","dot1dBasePort",          "INTEGER",      "Bridge port number", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.1.4.1.2","dot1dBasePortIfIndex",   "INTEGER",      "Interface index for bridge port", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.2.1",  "dot1dStpProtocolSpec",    "INTEGER",      "STP protocol version (1=unknown 2=decLb100 3=ieee8021d)", "network");
        AddStandardOid("1.3.6.1.2.1.17.2.2",  "dot1dStpPriority",        "INTEGER",      "Bridge priority (0-65535)", "network");
        AddStandardOid("1.3.6.1.2.1.17.2.3",  "dot1dStpTimeSinceTopologyChange","TimeTicks","Time since last topology change", "network");
        AddStandardOid("1.3.6.1.2.1.17.2.4",  "dot1dStpTopChanges",      "Counter32",    "Total topology changes detected", "network");
        AddStandardOid("1.3.6.1.2.1.17.2.5",  "dot1dStpDesignatedRoot",  "BridgeId",     "Root bridge ID", "network");
        AddStandardOid("1.3.6.1.2.1.17.2.6",  "dot1dStpRootCost",        "INTEGER",      "Path cost to root", "network");
        AddStandardOid("1.3.6.1.2.1.17.2.7",  "dot1dStpRootPort",        "INTEGER",      "Root port number", "network");
        AddStandardOid("1.3.6.1.2.1.17.2.15.1.1","dot1dStpPort",         "INTEGER",      "STP port number", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.2.15.1.2","dot1dStpPortPriority", "INTEGER",      "STP port priority (0-255)", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.2.15.1.3","dot1dStpPortState",    "INTEGER",      "STP port state (1=disabled 2=blocking 3=listening 4=learning 5=forwarding 6=broken)", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.2.15.1.4","dot1dStpPortEnable",   "INTEGER",      "STP port enabled (1=enabled 2=disabled)", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.2.15.1.5","dot1dStpPortPathCost", "INTEGER",      "STP path cost for this port", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.2.15.1.6","dot1dStpPortDesignatedRoot","BridgeId", "Designated root for this port", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.2.15.1.7","dot1dStpPortDesignatedCost","INTEGER",  "Designated cost for this port", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.2.15.1.8","dot1dStpPortDesignatedBridge","BridgeId","Designated bridge for this port", "network", false);

        // IEEE-802-DOT1Q-BRIDGE-MIB (VLANs, FDB - learned MAC addresses)
        AddStandardOid("1.3.6.1.2.1.17.7.1.2.1.1.2","dot1qFdbDynamicCount","Counter32",  "Number of dynamic MAC entries in FDB", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.2.1.1.1","dot1qFdbId",        "INTEGER",      "FDB identifier (VLAN ID)", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.2.2.1.2","dot1qTpFdbPort",    "INTEGER",      "Port where MAC was learned (0=not learned)", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.2.2.1.3","dot1qTpFdbStatus",  "INTEGER",      "FDB entry status (1=other 2=invalid 3=learned 4=self 5=mgmt)", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.2.3.1.1","dot1qTpGroupAddress","MacAddress",  "Group/multicast MAC address", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.2.3.1.2","dot1qTpGroupEgressPorts","OCTET STRING","Egress ports for group address", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.2.3.1.3","dot1qTpGroupLearnt","OCTET STRING", "Ports where group was learned", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.1.4", "dot1qNumVlans",        "INTEGER",      "Number of VLANs configured", "network");
        AddStandardOid("1.3.6.1.2.1.17.7.1.1.2", "dot1qMaxVlanId",       "INTEGER",      "Maximum VLAN ID supported", "network");
        AddStandardOid("1.3.6.1.2.1.17.7.1.1.3", "dot1qMaxSupportedVlans","INTEGER",     "Maximum VLANs supported", "network");
        AddStandardOid("1.3.6.1.2.1.17.7.1.4.2.1.3","dot1qVlanFdbId",   "INTEGER",      "FDB ID for VLAN", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.4.2.1.4","dot1qVlanCurrentEgressPorts","OCTET STRING","Current egress port bitmap", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.4.2.1.5","dot1qVlanCurrentUntaggedPorts","OCTET STRING","Current untagged port bitmap", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.4.2.1.6","dot1qVlanStatus",   "INTEGER",      "VLAN status (1=other 2=permanent 3=dynamicGvrp)", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.4.2.1.7","dot1qVlanCreationTime","TimeTicks", "VLAN creation time", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.4.3.1.1","dot1qVlanStaticName","DisplayString","VLAN name", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.4.3.1.2","dot1qVlanStaticEgressPorts","OCTET STRING","Static egress ports", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.4.3.1.4","dot1qVlanStaticUntaggedPorts","OCTET STRING","Static untagged ports", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.4.3.1.5","dot1qVlanStaticRowStatus","INTEGER","Row status (1=active 2=notInService 3=notReady)", "network", false);
        AddStandardOid("1.3.6.1.2.1.17.7.1.4.5.1.1","dot1qPvid",         "INTEGER",      "Port VLAN ID (native VLAN for port)", "network", false);

        // RSTP-MIB (IEEE 802.1w)
        AddStandardOid("1.3.6.1.2.1.134.1.1.1","rstpProtocolVersion",    "INTEGER",      "RSTP version (0=stp 2=rstp)", "network");
        AddStandardOid("1.3.6.1.2.1.134.1.2.1.1","rstpPortProtocolMigration","INTEGER",  "Port protocol migration (1=true 2=false)", "network", false);
        AddStandardOid("1.3.6.1.2.1.134.1.2.1.2","rstpPortAdminEdgePort","INTEGER",      "Admin edge port (1=true 2=false)", "network", false);
        AddStandardOid("1.3.6.1.2.1.134.1.2.1.3","rstpPortOperEdgePort","INTEGER",       "Oper edge port (1=true 2=false)", "network", false);
        AddStandardOid("1.3.6.1.2.1.134.1.2.1.4","rstpPortAdminPointToPoint","INTEGER", "Admin P2P (0=forceTrue 1=forceFalse 2=auto)", "network", false);
        AddStandardOid("1.3.6.1.2.1.134.1.2.1.5","rstpPortOperPointToPoint","INTEGER",  "Oper P2P (1=true 2=false)", "network", false);
        AddStandardOid("1.3.6.1.2.1.134.1.2.1.6","rstpPortAutoEdgePort","INTEGER",       "Auto edge (1=true 2=false)", "network", false);

        // NETGEAR M4350 Private MIB (.1.3.6.1.4.1.4526.10.1.2.15) - RSTP/MSTP port OIDs
        // agentPortStpMstTable: .1.3.6.1.4.1.4526.10.1.2.15.9.1.x
        AddStandardOid("1.3.6.1.4.1.4526.10.1.2.15.9.1.1","agentStpCstPortOperEdge","INTEGER","NETGEAR M4350 — Oper edge port (1=true 2=false)", "network", false);
        AddStandardOid("1.3.6.1.4.1.4526.10.1.2.15.9.1.2","agentStpCstPortOperPointToPoint","INTEGER","NETGEAR M4350 — Oper P2P (1=true 2=false)", "network", false);
        AddStandardOid("1.3.6.1.4.1.4526.10.1.2.15.9.1.5","agentStpCstPortForwardingState","INTEGER","NETGEAR M4350-24G4XF — MSTP port forwarding state (1=discarding 2=learning 3=forwarding 4=disabled 5=manualFwd 6=notParticipate)", "network", false);
        AddStandardOid("1.3.6.1.4.1.4526.10.1.2.15.9.1.6","agentStpCstPortId","INTEGER","NETGEAR M4350 — STP port ID", "network", false);
        AddStandardOid("1.3.6.1.4.1.4526.10.1.2.15.9.1.7","agentStpCstPortPathCost","INTEGER","NETGEAR M4350 — STP path cost", "network", false);
        AddStandardOid("1.3.6.1.4.1.4526.10.1.2.15.9.1.8","agentStpCstPortPriority","INTEGER","NETGEAR M4350 — STP port priority", "network", false);
        // agentPortStpTable: .1.3.6.1.4.1.4526.10.1.2.15.7.1.x
        AddStandardOid("1.3.6.1.4.1.4526.10.1.2.15.7.1.1","agentStpPortState","INTEGER","NETGEAR M4350 — Admin STP state (1=enable 2=disable)", "network", false);
        // agentMstMstTable: .1.3.6.1.4.1.4526.10.1.2.15.10.1.x — MSTP instance scalars
        AddStandardOid("1.3.6.1.4.1.4526.10.1.2.15.10.1.7","agentStpMstTimeSinceTopologyChange","TimeTicks","NETGEAR M4350 — Time since last topology change in MST instance", "network", false);
        AddStandardOid("1.3.6.1.4.1.4526.10.1.2.15.10.1.8","agentStpMstTopologyChangeCount","Counter32","NETGEAR M4350 — Topology change count per MST instance. Use 'Value Changed' alert to log every topology change.", "network", false);
    }

    /// <summary>Look up an OID entry — O(1) via dictionary, fast suffix fallback</summary>
    public static MibParser.MibEntry? GetByOid(string oid)
    {
        // O(1) exact match
        if (_oidIndex.TryGetValue(oid, out var exact)) return exact;
        // Instance suffix (.0) → strip it
        if (oid.EndsWith(".0") && _oidIndex.TryGetValue(oid[..^2], out var noZero)) return noZero;
        // Walk up parent OIDs (max 4 steps — handles table instances)
        var parts = oid.Split('.');
        for (int i = parts.Length - 1; i >= Math.Max(parts.Length - 4, 1); i--)
        {
            string parent = string.Join(".", parts.Take(i));
            if (_oidIndex.TryGetValue(parent, out var par) && par.IsObjectType) return par;
        }
        return null;
    }

    /// <summary>Get all known object-type entries, one per OID</summary>
    public static List<MibParser.MibEntry> GetAllKnownEntries()
    {
        return _oidIndex.Values
            .Where(e => e.IsObjectType && !string.IsNullOrEmpty(e.FullOid))
            .GroupBy(e => e.FullOid)
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>Save a discovered OID to CUSTOM-oids.json for future reuse</summary>
    public static void SaveCustomOid(string name, string oid, string syntax = "Unknown")
    {
        EnsureFolderExists();
        var entries = LoadCustomOidEntries();
        entries.RemoveAll(c => c.Oid == oid); // Remove existing
        entries.Add(new CustomOidEntry { Name = name, Oid = oid, Syntax = syntax, AddedDate = DateTime.Now });
        System.IO.File.WriteAllText(CustomOidsFile,
            JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Batch save discovered OIDs in one JSON read/write — safe for Auto-Discover</summary>
    public static void SaveCustomOidsBatch(List<(string name, string oid, string syntax)> items)
    {
        if (items == null || items.Count == 0) return;
        EnsureFolderExists();
        var entries = LoadCustomOidEntries();
        foreach (var (name, oid, syntax) in items)
        {
            entries.RemoveAll(c => c.Oid == oid);
            entries.Add(new CustomOidEntry { Name = name, Oid = oid, Syntax = syntax, AddedDate = DateTime.Now });
        }
        System.IO.File.WriteAllText(CustomOidsFile,
            JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static List<CustomOidEntry> LoadCustomOidEntries()
    {
        if (!System.IO.File.Exists(CustomOidsFile)) return [];
        try { return JsonSerializer.Deserialize<List<CustomOidEntry>>(System.IO.File.ReadAllText(CustomOidsFile)) ?? []; }
        catch { return []; }
    }

    /// <summary>Load saved custom OIDs into cache</summary>
    private static void LoadCustomOids()
    {
        EnsureFolderExists();
        foreach (var entry in LoadCustomOidEntries())
        {
            if (!_cachedOids.ContainsKey(entry.Name))
                _cachedOids[entry.Name] = new MibParser.MibEntry
                {
                    Name = entry.Name, FullOid = entry.Oid, Syntax = entry.Syntax,
                    IsScalar = entry.Oid.EndsWith(".0"), IsObjectType = true,
                    Description = $"Discovered on {entry.AddedDate:yyyy-MM-dd}"
                };
        }
    }

    /// <summary>Auto-categorize an OID by its name/description</summary>
    public static string DetectCategory(string name, string description)
    {
        string combined = (name + " " + description).ToLower();

        if (combined.Contains("temp") || combined.Contains("thermal") || combined.Contains("celsius") || combined.Contains("fahrenheit") || combined.Contains("heat"))
            return "temperature";
        if (combined.Contains("battery") || combined.Contains("ups") || combined.Contains("power") || combined.Contains("voltage") || combined.Contains("current") || combined.Contains("amp"))
            return "battery";
        if (combined.Contains("cpu") || combined.Contains("processor") || combined.Contains("load"))
            return "cpu";
        if (combined.Contains("memory") || combined.Contains("ram") || combined.Contains("storage"))
            return "memory";
        if (combined.Contains("network") || combined.Contains("interface") || combined.Contains("traffic") || combined.Contains("octet") || combined.Contains("packet"))
            return "network";

        return "general";
    }

    public static string GetCategoryIcon(string category) => category switch
    {
        "temperature" => "TEMP", "battery" => "BATT", "cpu" => "CPU", "memory" => "MEM", "network" => "NET", _ => "GEN"
    };

    /// <summary>Decode an Integer enum value using built-in standard and vendor MIB enumerations.</summary>
    public static string? TranslateValue(string oid, string rawValue)
    {
        if (string.IsNullOrEmpty(oid) || string.IsNullOrEmpty(rawValue)) return null;
        var parts = oid.Split('.');
        for (int take = 0; take <= 2; take++)
        {
            if (parts.Length - take < 5) break;
            var key = string.Join(".", parts.Take(parts.Length - take));
            if (_enumMaps.TryGetValue(key, out var emap))
            {
                var clean = rawValue.Trim();
                if (emap.TryGetValue(clean, out var label)) return label + " (" + clean + ")";
                return null; // known enum OID but unrecognised value — show raw only
            }
        }
        return null;
    }

    private static readonly Dictionary<string, Dictionary<string, string>> _enumMaps = new()
    {
        // BRIDGE-MIB — STP port state / enable
        ["1.3.6.1.2.1.17.2.15.1.3"] = new() { ["1"]="disabled", ["2"]="blocking", ["3"]="listening", ["4"]="learning", ["5"]="forwarding", ["6"]="broken" },
        ["1.3.6.1.2.1.17.2.15.1.4"] = new() { ["1"]="enabled",  ["2"]="disabled" },
        // IF-MIB admin / oper status
        ["1.3.6.1.2.1.2.2.1.7"] = new() { ["1"]="up", ["2"]="down", ["3"]="testing" },
        ["1.3.6.1.2.1.2.2.1.8"] = new() { ["1"]="up", ["2"]="down", ["3"]="testing", ["4"]="unknown", ["5"]="dormant", ["6"]="notPresent", ["7"]="lowerLayerDown" },
        // Bridge / STP
        ["1.3.6.1.2.1.17.2.1"]  = new() { ["1"]="unknown", ["2"]="decLb100", ["3"]="ieee8021d" },
        // IP forwarding
        ["1.3.6.1.2.1.4.1"]     = new() { ["1"]="forwarding", ["2"]="notForwarding" },
        // UPS-MIB
        ["1.3.6.1.2.1.33.1.2.1"]= new() { ["1"]="unknown", ["2"]="normal", ["3"]="low", ["4"]="depleted" },
        ["1.3.6.1.2.1.33.1.4.1"]= new() { ["1"]="other", ["2"]="none", ["3"]="normal", ["4"]="bypass", ["5"]="battery", ["6"]="booster", ["7"]="reducer" },
        ["1.3.6.1.2.1.33.1.7.3"]= new() { ["1"]="done-pass", ["2"]="done-warning", ["3"]="done-error", ["4"]="aborted", ["5"]="in-progress", ["6"]="no-test" },
        // Bridge FDB status
        ["1.3.6.1.2.1.17.7.1.2.2.1.3"] = new() { ["1"]="other", ["2"]="invalid", ["3"]="learned", ["4"]="self", ["5"]="mgmt" },
        // Bridge base type
        ["1.3.6.1.2.1.17.1.3"]  = new() { ["1"]="unknown", ["2"]="transparent-only", ["3"]="sourceroute-only", ["4"]="srt" },
        // RSTP
        ["1.3.6.1.2.1.134.1.1.1"] = new() { ["0"]="STP", ["2"]="RSTP" },
        ["1.3.6.1.2.1.134.1.2.1.2"] = new() { ["1"]="edge", ["2"]="non-edge" },
        ["1.3.6.1.2.1.134.1.2.1.3"] = new() { ["1"]="edge", ["2"]="non-edge" },
        ["1.3.6.1.2.1.134.1.2.1.5"] = new() { ["1"]="P2P", ["2"]="shared" },
        // NETGEAR M4350 private MIB
        ["1.3.6.1.4.1.4526.10.1.2.15.9.1.5"] = new() { ["1"]="discarding", ["2"]="learning", ["3"]="forwarding", ["4"]="disabled", ["5"]="manualFwd", ["6"]="notParticipate" },
        ["1.3.6.1.4.1.4526.10.1.2.15.7.1.1"] = new() { ["1"]="enable", ["2"]="disable" },
    };
}
