/*
 * Reads SMI MIB text line by line with regular expressions. It records each defined name as a
 * parent name plus one sub-identifier in _tree, and its macro metadata in _entries. The expected
 * order is Reset, then one or more ParseFile calls that build up the shared dictionaries, then
 * ResolveOids. ResolveOids seeds the well-known nodes again, walks every name up to an iso, ccitt
 * or joint-iso-ccitt root, and stores the dotted result in _oidMap and in each entry's FullOid. It
 * also clears the scalar flag on table columns, and GetOidForGet relies on that flag to decide
 * whether to append the ".0" instance. Entries can be written to JSON and read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NORROMEX
{
    /// <summary>
    /// Complete SMIv1/v2 MIB file parser that resolves the object identifier tree.
    /// Extracts OIDs for all nodes including scalars, tables, entries, and columns.
    /// </summary>
    public class MibParser
    {
        // ----------------------------------------------------------------
        //  Internal tree: name -> (parentName, numberUnderParent)
        // ----------------------------------------------------------------
        private Dictionary<string, (string Parent, int Number)> _tree = new();
        /// <summary>
        /// Cache of resolved OIDs, filled by BuildOid and cleared at the start of each ResolveOids;
        /// a name whose chain does not reach a root maps to an empty string.
        /// </summary>
        private Dictionary<string, string> _oidMap = new(); // name -> fully resolved OID string
        /// <summary>
        /// Holds only names the parser itself defined; seeded nodes live only in _tree, so they
        /// never appear here or in the dictionary ResolveOids returns.
        /// </summary>
        private Dictionary<string, MibEntry> _entries = new(); // name -> MibEntry

        // ASN.1 keywords that must never be treated as identifier names
        private static readonly HashSet<string> _asnKeywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "IDENTIFIER", "INTEGER", "OCTET", "STRING", "NULL", "SEQUENCE", "SET",
            "CHOICE", "BOOLEAN", "ANY", "EXTERNAL", "ENUMERATED", "DEFINITIONS",
            "BEGIN", "END", "IMPORTS", "EXPORTS", "FROM", "OBJECT", "OF",
            "IMPLICIT", "EXPLICIT", "COMPONENTS"
        };

        // ----------------------------------------------------------------
        //  Regex patterns for SMI definitions
        // ----------------------------------------------------------------

        // OID assignment: name OBJECT IDENTIFIER ::= { parent INTEGER }
        private static readonly Regex _objectIdentifierLine = new(
            @"^[ \t]*([\w][\w-]*)\s+OBJECT\s+IDENTIFIER\s*::=\s*\{\s*([\w][\w-]*)\s+(\d+)\s*\}",
            RegexOptions.Compiled);

        // OID assignment the simple pattern misses: several sub-ids, or the assignment on the next line
        private static readonly Regex _objectIdentifierStart = new(
            @"^[ \t]*([a-z][\w-]*)\s+OBJECT\s+IDENTIFIER\s*(?:::=.*)?$",
            RegexOptions.Compiled);

        // OBJECT-TYPE start
        private static readonly Regex _objectTypeStart = new(
            @"^[ \t]*([\w][\w-]*)\s+OBJECT-TYPE\b",
            RegexOptions.Compiled);

        // MODULE-IDENTITY start  
        private static readonly Regex _moduleIdentityStart = new(
            @"^[ \t]*([\w][\w-]*)\s+MODULE-IDENTITY\b",
            RegexOptions.Compiled);

        // OBJECT-IDENTITY start
        private static readonly Regex _objectIdentityStart = new(
            @"^[ \t]*([\w][\w-]*)\s+OBJECT-IDENTITY\b",
            RegexOptions.Compiled);

        // NOTIFICATION-TYPE start
        private static readonly Regex _notificationTypeStart = new(
            @"^[ \t]*([\w][\w-]*)\s+NOTIFICATION-TYPE\b",
            RegexOptions.Compiled);

        // Non-OID definitions to skip (internal to module)
        private static readonly Regex _skipBlockStart = new(
            @"^[ \t]*[\w][\w-]*\s+(?:TEXTUAL-CONVENTION|OBJECT-GROUP|MODULE-COMPLIANCE|AGENT-CAPABILITIES|NOTIFICATION-GROUP)\b",
            RegexOptions.Compiled);

        // Assignment patterns: ::= { parent number }
        private static readonly Regex _assignmentLine = new(
            @"::=\s*\{\s*([\w][\w-]*)\s+(\d+)\s*\}",
            RegexOptions.Compiled);

        // Multi-level: ::= { enterprises 4526 10 1 1 1 1 }  ->  parent + subids
        private static readonly Regex _multiLevelAssignment = new(
            @"::=\s*\{\s*([\w][\w-]*)((\s+\d+)+)\s*\}",
            RegexOptions.Compiled);

        // SYNTAX line inside definition
        private static readonly Regex _syntaxLine = new(
            @"^\s+SYNTAX\s+(.+)",
            RegexOptions.Compiled);

        // ACCESS/MAX-ACCESS
        private static readonly Regex _accessLine = new(
            @"^\s+(?:MAX-)?ACCESS\s+([\w-]+)",
            RegexOptions.Compiled);

        // STATUS
        private static readonly Regex _statusLine = new(
            @"^\s+STATUS\s+(\w+)",
            RegexOptions.Compiled);

        // DESCRIPTION (quoted text)
        private static readonly Regex _descriptionStart = new(
            @"^\s+DESCRIPTION\s*$|^\s+DESCRIPTION\s+""",
            RegexOptions.Compiled);

        // ----------------------------------------------------------------
        //  Public API
        // ----------------------------------------------------------------

        /// <summary>
        /// Resets all cached MIB data so new MIBs can be added cleanly.
        /// </summary>
        public void Reset()
        {
            // Clearing all three maps drops every file parsed before; the seed call afterwards
            // restores the built-in skeleton so the next files can hang their definitions on it.
            _tree.Clear();
            _oidMap.Clear();
            _entries.Clear();
            SeedWellKnownNodes();
        }

        /// <summary>
        /// Seeds the tree with well-known ISO/CCITT and Internet nodes
        /// that are defined in SNMPv2-SMI but not in every MIB module.
        /// </summary>
        private void SeedWellKnownNodes()
        {
            // Helper: only seed if not already defined by a loaded MIB
            void Seed(string name, string parent, int number)
            {
                // Skipping names that are already present lets a parsed definition win, which
                // matters because ResolveOids seeds again after files have been loaded.
                if (!_tree.ContainsKey(name))
                    _tree[name] = (parent, number);
            }

            // Top-level roots
            _oidMap["iso"]             = "1";
            // The roots go straight into the OID cache instead of the tree; BuildOid recognises
            // them through IsRoot when a chain reaches one, and a lookup of a root name itself
            // returns its arc from this cache.
            _oidMap["ccitt"]           = "0";
            _oidMap["joint-iso-ccitt"] = "2";

            // iso(1) -> org(3) -> dod(6) -> internet(1)
            Seed("org",       "iso",      3);
            Seed("dod",       "org",      6);
            Seed("internet",  "dod",      1);

            // internet(1) sub-nodes
            Seed("directory",  "internet", 1);
            Seed("mgmt",       "internet", 2);
            // Through the chain org 3, dod 6, internet 1, mgmt 2, this node resolves to
            // 1.3.6.1.2.1, the base for the groups seeded below.
            Seed("mib-2",      "mgmt",     1);
            Seed("experimental","internet",3);
            Seed("private",    "internet", 4);
            // This node resolves to 1.3.6.1.4.1, so a node seeded under it with number 4526
            // becomes 1.3.6.1.4.1.4526.
            Seed("enterprises","private",  1);
            Seed("security",   "internet", 5);
            Seed("snmpV2",     "internet", 6);

            // snmpV2 children
            Seed("snmpDomains", "snmpV2", 1);
            Seed("snmpProxys",  "snmpV2", 2);
            Seed("snmpModules", "snmpV2", 3);

            // mib-2 well-known groups  (WITHOUT definitions in base MIBs)
            Seed("system",       "mib-2", 1);
            Seed("interfaces",   "mib-2", 2);
            Seed("at",           "mib-2", 3);
            Seed("ip",           "mib-2", 4);
            Seed("icmp",         "mib-2", 5);
            Seed("tcp",          "mib-2", 6);
            Seed("udp",          "mib-2", 7);
            Seed("egp",          "mib-2", 8);
            Seed("transmission", "mib-2", 10);
            Seed("snmp",         "mib-2", 11);

            // BRIDGE-MIB / Q-BRIDGE-MIB structure nodes
            Seed("dot1dBridge",  "mib-2",      17);
            Seed("dot1dBase",    "dot1dBridge", 1);
            Seed("dot1dStp",     "dot1dBridge", 2);
            Seed("dot1dTp",      "dot1dBridge", 4);

            // dot1dBase sub-nodes
            Seed("dot1dBasePortTable", "dot1dBase",     4);
            Seed("dot1dBasePortEntry", "dot1dBasePortTable", 1);

            // dot1dStp sub-nodes
            Seed("dot1dStpPortTable", "dot1dStp",       15);
            Seed("dot1dStpPortEntry", "dot1dStpPortTable", 1);

            // Q-BRIDGE-MIB structure
            Seed("dot1qBridge",  "dot1dBridge", 7);
            Seed("qBridgeMIBObjects", "dot1qBridge", 1);
            Seed("dot1qTp",      "qBridgeMIBObjects", 2);
            Seed("dot1qVlan",    "qBridgeMIBObjects", 4);

            // Q-BRIDGE forwarding database tables
            Seed("dot1qFdbTable",              "dot1qTp", 1);
            Seed("dot1qFdbEntry",              "dot1qFdbTable", 1);
            Seed("dot1qTpFdbTable",            "dot1qTp", 2);
            Seed("dot1qTpFdbEntry",            "dot1qTpFdbTable", 1);
            Seed("dot1qTpGroupTable",          "dot1qTp", 3);
            Seed("dot1qTpGroupEntry",          "dot1qTpGroupTable", 1);
            Seed("dot1qForwardAllTable",       "dot1qTp", 4);
            Seed("dot1qForwardAllEntry",       "dot1qForwardAllTable", 1);
            Seed("dot1qForwardUnregisteredTable", "dot1qTp", 5);
            Seed("dot1qForwardUnregisteredEntry", "dot1qForwardUnregisteredTable", 1);

            // Q-BRIDGE VLAN tables
            Seed("dot1qVlanCurrentTable",      "dot1qVlan", 2);
            Seed("dot1qVlanCurrentEntry",      "dot1qVlanCurrentTable", 1);
            Seed("dot1qVlanStaticTable",       "dot1qVlan", 3);
            Seed("dot1qVlanStaticEntry",       "dot1qVlanStaticTable", 1);
            Seed("dot1qPortVlanTable",         "dot1qVlan", 5);
            Seed("dot1qPortVlanEntry",         "dot1qPortVlanTable", 1);

            // NETGEAR enterprise MIB nodes (enterprises.4526)
            Seed("netgear",              "enterprises",       4526);
            Seed("ng7000managedswitch",  "netgear",           10);
            // With the chain above, this node resolves to 1.3.6.1.4.1.4526.10.1.
            Seed("fastPathSwitching",    "ng7000managedswitch", 1);
            Seed("agentInfoGroup",       "fastPathSwitching",   1);
            Seed("agentConfigGroup",     "fastPathSwitching",   2);
            Seed("agentStpSwitchConfigGroup", "agentConfigGroup", 15);

            // NETGEAR CST/MST tables under agentStpSwitchConfigGroup
            Seed("agentStpPortTable",          "agentStpSwitchConfigGroup", 7);
            Seed("agentStpPortEntry",          "agentStpPortTable", 1);
            Seed("agentStpCstConfigGroup",     "agentStpSwitchConfigGroup", 8);
            // This table is the ninth child of agentStpSwitchConfigGroup itself, not a child of
            // the config group seeded on the line before.
            Seed("agentStpCstPortTable",       "agentStpSwitchConfigGroup", 9);
            Seed("agentStpCstPortEntry",       "agentStpCstPortTable", 1);
            Seed("agentStpMstTable",           "agentStpSwitchConfigGroup", 10);
            Seed("agentStpMstEntry",           "agentStpMstTable", 1);

            // RSTP-MIB (IEEE 802.1w) - dot1dStpProtocolSpecification = rstp(3)
            // RSTP-MIB is defined under mib-2(1).rstpMIB(134)
            Seed("rstpMIB",          "mib-2",    134);
            // Through the mib-2 node this resolves to 1.3.6.1.2.1.134.1.
            Seed("rstpObjects",      "rstpMIB",  1);
            Seed("rstpBridgeObjects","rstpObjects", 1);
            Seed("rstpPortTable",    "rstpObjects", 2);
            Seed("rstpPortEntry",    "rstpPortTable", 1);
        }

        /// <summary>
        /// Parses a single MIB file and adds its definitions to the tree.
        /// </summary>
        public void ParseFile(string filePath)
        {
            // The whole file is read at once, and a failed read throws before any map is touched.
            // The locals below track one open definition and are not kept between calls, so a
            // definition still open at end of file is not recorded. _tree and _entries keep
            // accumulating across files, and a later definition of the same name replaces the
            // earlier one.
            string[] lines = File.ReadAllLines(filePath);

            string? currentName = null;
            // Besides the names set by the start steps, this holds "OBJECT IDENTIFIER" for
            // assignments caught by step 1b and "SKIP" for blocks whose assignment must not create
            // an entry.
            string? currentMacro = null; // "OBJECT-TYPE", "MODULE-IDENTITY", etc.
            string? syntax = null;
            string? access = null;
            string? status = null;
            string? description = null;
            // True while a quoted DESCRIPTION continues across lines; while it is set, each raw
            // line goes to the description collector instead of the definition patterns.
            bool inDescription = false;

            foreach (string rawLine in lines)
            {
                // Description prose starts or ends no definition
                string line = inDescription ? string.Empty : rawLine;
                // Text from the first "--" onward is ASN.1 comment, so commented-out definitions
                // cannot match; description handling reads rawLine, so quoted text keeps any "--"
                // it contains.
                int commentIdx = line.IndexOf("--");
                if (commentIdx >= 0)
                    line = line.Substring(0, commentIdx);

                // -- 1. Simple OID assignment --
                var mOid = _objectIdentifierLine.Match(line);
                // Handles the complete one-line form, e.g. "internet OBJECT IDENTIFIER ::= { dod 1
                // }" gives _tree["internet"] = ("dod", 1).
                if (mOid.Success)
                {
                    string name = mOid.Groups[1].Value;
                    string parent = mOid.Groups[2].Value;

                    // The digit group can still overflow int, in which case nothing is stored,
                    // though the continue below consumes the line either way.
                    if (!_asnKeywords.Contains(name) && int.TryParse(mOid.Groups[3].Value, out int num))
                    {
                        _tree[name] = (parent, num);
                        // The tree link is always overwritten but an existing entry is kept, so
                        // metadata from an earlier definition of the same name survives.
                        if (!_entries.ContainsKey(name))
                            _entries[name] = new MibEntry { Name = name, Parent = parent, Number = num, IsObjectType = false };
                    }
                    continue;
                }

                // -- 1b. Other OID assignment: the generic assignment below ends it --
                var mOidStart = _objectIdentifierStart.Match(line);
                // Catches forms step 1 rejects, such as "{ iso 3 6 1 }" or a "::=" on a later
                // line. The lowercase first letter in the pattern keeps lines like "SYNTAX OBJECT
                // IDENTIFIER" out, and the currentName check keeps this from interrupting an open
                // definition. There is no continue, so an assignment on the same line reaches the
                // generic assignment step and closes the definition at once.
                if (mOidStart.Success && currentName == null && !_asnKeywords.Contains(mOidStart.Groups[1].Value))
                {
                    currentName = mOidStart.Groups[1].Value;
                    currentMacro = "OBJECT IDENTIFIER";
                }

                // -- 2. Skip blocks we don't need --
                if (_skipBlockStart.IsMatch(line))
                {
                    // Nodes from these blocks are not kept; SKIP makes the later assignment end
                    // the block without creating an entry.
                    currentName = null;
                    currentMacro = "SKIP";
                    inDescription = false;
                    continue;
                }

                // -- 3. Start of OBJECT-TYPE --
                var mStart = _objectTypeStart.Match(line);
                if (mStart.Success)
                {
                    // Starting a definition discards the name and metadata of any definition still
                    // open, which gets no entry.
                    currentName = mStart.Groups[1].Value;
                    currentMacro = "OBJECT-TYPE";
                    syntax = null; access = null; status = null; description = null;
                    inDescription = false;
                    continue;
                }

                // -- 4. Start of MODULE-IDENTITY --
                var mMod = _moduleIdentityStart.Match(line);
                if (mMod.Success)
                {
                    // This start and the two below set IsObjectType false on their entries, so
                    // those entries are never scalars.
                    currentName = mMod.Groups[1].Value;
                    currentMacro = "MODULE-IDENTITY";
                    syntax = null; access = null; status = null; description = null;
                    inDescription = false;
                    continue;
                }

                // -- 5. Start of OBJECT-IDENTITY --
                var mOi = _objectIdentityStart.Match(line);
                if (mOi.Success)
                {
                    currentName = mOi.Groups[1].Value;
                    currentMacro = "OBJECT-IDENTITY";
                    syntax = null; access = null; status = null; description = null;
                    inDescription = false;
                    continue;
                }

                // -- 6. Start of NOTIFICATION-TYPE --
                var mNt = _notificationTypeStart.Match(line);
                if (mNt.Success)
                {
                    currentName = mNt.Groups[1].Value;
                    currentMacro = "NOTIFICATION-TYPE";
                    syntax = null; access = null; status = null; description = null;
                    inDescription = false;
                    continue;
                }

                // -- 7. Inside a definition, capture SYNTAX/ACCESS/STATUS --
                if (currentName != null)
                {
                    // Only reachable while a definition is open, because inDescription is set only
                    // inside this block.
                    if (inDescription)
                    {
                        // Text that starts on the line after DESCRIPTION opens with its quote
                        string text = description == null ? rawLine.Substring(rawLine.IndexOf('"') + 1) : rawLine;
                        description ??= "";

                        // Accumulate description until closing quote
                        int closeQuote = text.IndexOf('"');
                        // Trace: DESCRIPTION alone, then a line holding a quote and "The number
                        // of", then "interfaces." with a closing quote. The first line gives " The
                        // number of", the second " The number of interfaces.", which is trimmed to
                        // "The number of interfaces.".
                        if (closeQuote >= 0)
                        {
                            description += " " + text.Substring(0, closeQuote).Trim();
                            description = description.Trim();
                            inDescription = false;
                        }
                        else
                        {
                            description += " " + text.Trim();
                        }
                        continue;
                    }

                    // DESCRIPTION start
                    if (_descriptionStart.IsMatch(rawLine))
                    {
                        // There are three cases: text that opens and closes on this line, text
                        // that opens and continues, or DESCRIPTION alone. In the last case
                        // description stays null, so the continuation branch knows to start after
                        // the opening quote.
                        int openQuote = rawLine.IndexOf('"');
                        if (openQuote >= 0)
                        {
                            string afterOpen = rawLine.Substring(openQuote + 1);
                            int closeQuote = afterOpen.IndexOf('"');
                            if (closeQuote >= 0)
                            {
                                // e.g. a line such as DESCRIPTION "System name." stores "System
                                // name." and leaves inDescription false.
                                description = afterOpen.Substring(0, closeQuote).Trim();
                            }
                            else
                            {
                                description = afterOpen.Trim();
                                inDescription = true;
                            }
                        }
                        else
                        {
                            description = null;
                            inDescription = true;
                        }
                        continue;
                    }

                    // SYNTAX
                    var mSyn = _syntaxLine.Match(line);
                    if (mSyn.Success)
                    {
                        // Only the rest of the SYNTAX line is kept, e.g. "INTEGER {" for a
                        // multi-line enumeration; the enumeration lines that follow match no
                        // pattern and are passed over.
                        syntax = mSyn.Groups[1].Value.Trim();
                        continue;
                    }

                    // ACCESS
                    var mAcc = _accessLine.Match(line);
                    if (mAcc.Success)
                    {
                        // Both ACCESS and MAX-ACCESS land here, giving values such as "read-only"
                        // or "not-accessible", which both the scalar test below and ResolveOids
                        // read.
                        access = mAcc.Groups[1].Value.Trim();
                        continue;
                    }

                    // STATUS
                    var mSta = _statusLine.Match(line);
                    if (mSta.Success)
                    {
                        status = mSta.Groups[1].Value.Trim();
                        continue;
                    }
                }

                // -- Generic assignment (end of a SMI definition) --
                var mAssign = _assignmentLine.Match(line);
                // The multi-level pattern runs only when the single form fails, so it covers two
                // or more sub-ids. The name must follow the brace directly, so "{ iso 3 6 1 }"
                // cannot match the single form on its trailing numbers.
                var mMulti = !mAssign.Success ? _multiLevelAssignment.Match(line) : null;

                if (mAssign.Success || (mMulti != null && mMulti.Success))
                {
                    string parentName;
                    int number;

                    if (mAssign.Success)
                    {
                        parentName = mAssign.Groups[1].Value;
                        // A value too large for int leaves number at 0.
                        int.TryParse(mAssign.Groups[2].Value, out number);
                    }
                    else
                    {
                        parentName = mMulti!.Groups[1].Value;
                        // e.g. "{ enterprises 4526 10 1 }" splits into 4526, 10 and 1.
                        string[] subIds = mMulti.Groups[2].Value.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        number = 0;
                        for (int i = 0; i < subIds.Length; i++)
                        {
                            if (!int.TryParse(subIds[i], out int val)) break;
                            if (i < subIds.Length - 1)
                            {
                                // Each inner sub-id becomes a synthetic node named after its
                                // parent. The example builds _anon_enterprises_4526 under
                                // enterprises, then _anon__anon_enterprises_4526_10 under that,
                                // and links the definition to the last one with number 1.
                                // Definitions sharing a prefix reuse these nodes, and they are
                                // added even when the definition itself is not recorded.
                                string anonName = "_anon_" + parentName + "_" + val;
                                if (!_tree.ContainsKey(anonName))
                                    _tree[anonName] = (parentName, val);
                                parentName = anonName;
                            }
                            else
                            {
                                number = val;
                            }
                        }
                    }

                    // With no definition open, a keyword name or a SKIP block, nothing is
                    // recorded, but the reset below still runs.
                    if (currentName != null && !_asnKeywords.Contains(currentName) && currentMacro != "SKIP")
                    {
                        _tree[currentName] = (parentName, number);

                        bool isObjectType = currentMacro == "OBJECT-TYPE";
                        bool isScalar = false;
                        // A scalar needs both SYNTAX and ACCESS; if either is missing the flag
                        // stays false.
                        if (isObjectType && syntax != null && access != null)
                        {
                            // Tables (SEQUENCE OF) and rows (any syntax containing "entry" in any
                            // case) are excluded, as is anything not-accessible. For example,
                            // DisplayString with read-only access counts as scalar. Table columns
                            // also pass this test and are demoted in ResolveOids.
                            bool isPrimitive = !syntax.Contains("SEQUENCE", StringComparison.OrdinalIgnoreCase)
                                            && !syntax.Contains("Entry", StringComparison.OrdinalIgnoreCase)
                                            && !access.Equals("not-accessible", StringComparison.OrdinalIgnoreCase);
                            isScalar = isPrimitive;
                        }

                        // Replaces any entry that step 1 created for the same name.
                        _entries[currentName] = new MibEntry
                        {
                            Name = currentName,
                            Parent = parentName,
                            Number = number,
                            IsObjectType = isObjectType,
                            IsScalar = isScalar,
                            Syntax = syntax,
                            Access = access,
                            Status = status,
                            Description = description
                        };
                    }

                    // Reset for next definition
                    currentName = null;
                    // Clearing every field keeps one definition's metadata from leaking into the
                    // next.
                    currentMacro = null;
                    syntax = null;
                    access = null;
                    status = null;
                    description = null;
                    inDescription = false;
                    continue;
                }

                // Also handle closing of SKIP blocks
                if (currentMacro == "SKIP" && line.Contains("::="))
                {
                    // Reached by a SKIP block whose "::=" line matched neither assignment pattern;
                    // that line ends the block.
                    currentName = null;
                    currentMacro = null;
                    inDescription = false;
                    continue;
                }
            }
        }

        /// <summary>
        /// Resolves all OIDs from the accumulated tree and returns dictionary.
        /// Call this AFTER parsing all desired MIB files.
        /// </summary>
        public Dictionary<string, MibEntry> ResolveOids()
        {
            // Starting from an empty cache lets OIDs reflect files parsed since the last call.
            // Seeding again restores the root entries cleared here and any well-known node missing
            // from the tree.
            _oidMap.Clear();
            SeedWellKnownNodes();

            // Every tree name, including synthetic and seeded nodes, gets a cached OID, but only
            // names with an entry receive FullOid.
            foreach (string name in _tree.Keys.ToList())
            {
                BuildOid(name);
            }

            foreach (var entry in _entries.Values)
            {
                // A column looks scalar by its own syntax and access, but its parent row is
                // not-accessible. For example, ifDescr under a not-accessible ifEntry loses
                // IsScalar, so GetOidForGet returns its OID without ".0".
                if (entry.IsScalar && entry.IsObjectType && !string.IsNullOrEmpty(entry.Parent))
                {
                    if (_entries.TryGetValue(entry.Parent, out var parentEntry))
                    {
                        if (parentEntry.Access != null && parentEntry.Access.Equals("not-accessible", StringComparison.OrdinalIgnoreCase))
                        {
                            entry.IsScalar = false;
                        }
                    }
                }
            }

            // The live dictionary is returned, not a copy, so later ParseFile or ResolveOids calls
            // change what the caller holds.
            return _entries;
        }

        /// <summary>
        /// Convenience: parse a file and resolve everything in one call.
        /// </summary>
        public Dictionary<string, MibEntry> Parse(string filePath)
        {
            // Everything from earlier files is dropped first, so this resolves one file against
            // the seeded skeleton only.
            Reset();
            ParseFile(filePath);
            return ResolveOids();
        }

        // ----------------------------------------------------------------
        //  OID Building (tree walk)
        // ----------------------------------------------------------------
        private string BuildOid(string node)
        {
            // Only the starting node is cached, so each call walks its whole chain even when an
            // ancestor is already resolved.
            if (_oidMap.TryGetValue(node, out string? cached))
                return cached;

            var parts = new List<int>();
            string? current = node;
            var visited = new HashSet<string>();
            bool reachedRoot = false;

            // The walk also stops at a name with no tree link, such as a parent from a module
            // never parsed, which leaves reachedRoot false.
            while (!string.IsNullOrEmpty(current) && _tree.ContainsKey(current))
            {
                // A cycle ends the walk without reaching a root, so the node gets an empty OID.
                if (!visited.Add(current)) break; // circular reference safety
                var (parent, number) = _tree[current];
                // Sub-ids are gathered leaf first and each is prepended, so the list ends up in
                // root-first order.
                parts.Insert(0, number);

                // Trace: sysDescr 1, system 1, mib-2 1, mgmt 2, internet 1, dod 6 and org 3 are
                // prepended in turn, giving 3.6.1.2.1.1.1. When org's parent iso is met, the root
                // arc makes 1.3.6.1.2.1.1.1.
                if (string.IsNullOrEmpty(parent) || IsRoot(parent))
                {
                    // Insert root arc value
                    int rootVal = parent switch
                    {
                        "iso"           => 1,
                        "ccitt"         => 0,
                        "joint-iso-ccitt" => 2,
                        _               => -1  // unknown root
                    };
                    // An empty or null parent falls to the default arm, so that chain counts as
                    // unresolved rather than rooted.
                    if (rootVal >= 0)
                        parts.Insert(0, rootVal);
                    reachedRoot = rootVal >= 0;
                    break;
                }

                current = parent;
            }

            // A chain that stops at a parent from a module not loaded has no OID
            string resolved = reachedRoot ? string.Join(".", parts) : string.Empty;
            // Empty results are cached too, so within one pass an unresolved name is not walked
            // again.
            _oidMap[node] = resolved;

            // Also update the MibEntry
            if (_entries.ContainsKey(node))
                _entries[node].FullOid = resolved;

            return resolved;
        }

        private static bool IsRoot(string name)
        {
            // Names here need matching arms in the BuildOid switch; a root without an arm there
            // maps to -1 and its chains stay unresolved.
            return name == "iso" || name == "ccitt" || name == "joint-iso-ccitt";
        }

        // ----------------------------------------------------------------
        //  Export / Import helpers
        // ----------------------------------------------------------------

        /// <summary>
        /// Saves all parsed entries to a JSON file.
        /// </summary>
        public void SaveAsJson(string outputPath)
        {
            // The naming policy renames MibEntry properties only; System.Text.Json leaves
            // dictionary keys alone unless DictionaryKeyPolicy is set, so MIB names keep their
            // case.
            string json = JsonSerializer.Serialize(_entries, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            File.WriteAllText(outputPath, json);
        }

        /// <summary>
        /// Loads previously parsed MIB entries from JSON.
        /// </summary>
        public static Dictionary<string, MibEntry> LoadFromJson(string jsonPath)
        {
            // The method is static and returns a new dictionary without touching any parser's
            // maps, so loaded entries are not seen by GetOidForGet. The same camel-case policy is
            // needed here so the property names written by SaveAsJson map back.
            string json = File.ReadAllText(jsonPath);
            return JsonSerializer.Deserialize<Dictionary<string, MibEntry>>(json,
                new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                })!;
        }

        /// <summary>
        /// Returns the OID suitable for SNMP GET.
        /// Scalars get .0 appended; table columns need instance suffix from caller.
        /// </summary>
        public string? GetOidForGet(string name)
        {
            // Unknown names, including seeded nodes that have no entry, give null.
            if (!_entries.TryGetValue(name, out var entry))
                return null;

            // FullOid is filled only by ResolveOids. Before that it is null and a scalar yields
            // just ".0", as does a scalar whose chain stayed unresolved.
            if (entry.IsScalar)
                return entry.FullOid + ".0";

            // For non-scalar objects, they're likely table entries or columns
            return entry.FullOid;
        }

        // ----------------------------------------------------------------
        //  MibEntry - holds resolved metadata
        // ----------------------------------------------------------------
        public class MibEntry
        {
            public string Name { get; set; } = null!;
            /// <summary>
            /// Empty when the chain did not reach a root; null until ResolveOids runs.
            /// </summary>
            public string? FullOid { get; set; }
            /// <summary>
            /// The parent as written, or a synthetic _anon_ node for multi-sub-id assignments;
            /// Number is the last sub-id under it.
            /// </summary>
            public string? Parent { get; set; }
            public int Number { get; set; }
            /// <summary>
            /// Set at parse time from SYNTAX and ACCESS, and cleared by ResolveOids for table
            /// columns.
            /// </summary>
            public bool IsScalar { get; set; }
            public bool IsObjectType { get; set; }
            public string? Syntax { get; set; }
            public string? Access { get; set; }
            public string? Status { get; set; }
            public string? Description { get; set; }
        }
    }
}
