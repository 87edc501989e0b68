/*
 * Sends SNMP requests to UDP port 161 on a host through the SharpSnmpLib messenger and turns the
 * replies into SnmpResult records. GetAsync reads one OID and returns any failure as a result
 * instead of throwing. WalkAsync walks a subtree while a 400 ms heartbeat loop streams newly
 * arrived variables as progress, ends after 8 seconds without new data, and gives up after five
 * minutes. StartPolling maps stored OIDs to instance OIDs using MibRepository, then runs one
 * 5-second timer per IP that calls GetAsync and writes the values into the SnmpOid slots.
 * ParseMyFile pulls OBJECT-TYPE names from a MIB text file.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;

namespace NORROMEX
{
    public static class SnmpManager
    {
        /// <summary>
        /// Any exception becomes a result with Success false and the exception message, so the
        /// polling timer can simply skip failures. This includes an unparsable IP, a bad OID, a
        /// timeout or an empty reply.
        /// </summary>
        public static async Task<SnmpResult> GetAsync(string ip, string oid, SnmpConfig config)
        {
            try
            {
                // Only V1 maps to VersionCode.V1, and V2c maps to VersionCode.V2.
                var version = config.Version == SnmpVersion.V1
                    ? VersionCode.V1
                    : VersionCode.V2;
                // Timeout is in seconds, so the default of 5 becomes a 5000 ms cancellation of the
                // request.
                using var cts = new CancellationTokenSource(config.Timeout * 1000);
                var vars = await Messenger.GetAsync(
                    version,
                    new IPEndPoint(IPAddress.Parse(ip), 161),
                    new OctetString(config.Community),
                    new List<Variable>
                    {
                        new Variable(new ObjectIdentifier(oid))
                    },
                    cts.Token);

                // Only the first returned variable is used. An empty reply makes First throw,
                // which the catch turns into a failed result.
                var v = vars.First().Data;
                return new SnmpResult
                {
                    Oid = oid,
                    Value = v.ToString(),
                    DataType = v?.GetType().Name,
                    Success = true
                };
            }
            catch (Exception ex)
            {
                return new SnmpResult { Oid = oid, Error = ex.Message, Success = false };
            }
        }

        // 5-minute hard limit + 8s idle + external cancel + progress streaming
        public static async Task<List<SnmpResult>> WalkAsync(string ip, string startOid, SnmpConfig config,
            IProgress<(int count, string delta)>? progress = null, CancellationToken externalToken = default)
        {
            // The walk appends to this list while it runs, the heartbeat loop reads it at the same
            // time, and the catch blocks use it for partial results, so it is declared outside the
            // try.
            var variables = new List<Variable>();
            // This marks the loop's own idle cancel, so awaiting the walk below does not treat
            // that cancel as a timeout.
            bool idleCompleted = false;
            try
            {
                var version = config.Version == SnmpVersion.V1
                    ? VersionCode.V1
                    : VersionCode.V2;
                // The linked source cancels when the caller cancels, after five minutes, or when
                // the loop calls Cancel on it.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
                cts.CancelAfter(TimeSpan.FromMinutes(5));

                var walkTask = Messenger.WalkAsync(
                    version,
                    new IPEndPoint(IPAddress.Parse(ip), 161),
                    new OctetString(config.Community),
                    new ObjectIdentifier(startOid),
                    variables,
                    WalkMode.WithinSubtree,
                    cts.Token);

                // Heartbeat loop: check external cancel, 8s idle, stream progress
                int lastCount = 0;
                DateTime lastActivity = DateTime.UtcNow;
                while (!walkTask.IsCompleted)
                {
                    // The delay is bound to the caller's token so a cancel wakes the loop at once.
                    // The exception is swallowed here and checked on the next line.
                    try { await Task.Delay(400, externalToken); } catch (OperationCanceledException) { /* handled below */ }
                    if (externalToken.IsCancellationRequested) { cts.Cancel(); break; }

                    // Suppose lastCount was 10 and the count is now 13. Entries 10 to 12 are
                    // formatted as "id = data" lines, joined with newlines, and reported with
                    // count 13 and a trailing newline.
                    int cur = variables.Count;
                    if (cur > lastCount)
                    {
                        // New OIDs arrived — stream them as progress
                        var newLines = new List<string>(cur - lastCount);
                        for (int i = lastCount; i < cur; i++)
                        {
                            // If formatting an entry throws, the remaining entries of this batch
                            // are left out of the delta, while lastCount below still moves to cur.
                            try { newLines.Add($"{variables[i].Id} = {variables[i].Data}"); }
                            catch { break; }
                        }
                        lastCount = cur;
                        lastActivity = DateTime.UtcNow;
                        progress?.Report((cur, string.Join("\n", newLines) + "\n"));
                    }
                    else if (cur > 0 && (DateTime.UtcNow - lastActivity).TotalSeconds >= 8)
                    {
                        // 8s silence → complete with partial results
                        idleCompleted = true;
                        cts.Cancel();
                        break;
                    }
                }

                // Consume walk result (absorb internal cancellation)
                try { await walkTask; }
                catch (OperationCanceledException) when (idleCompleted) { }

                // If externally cancelled, throw so caller knows
                externalToken.ThrowIfCancellationRequested();

                // In the normal and idle-stop paths, every collected variable becomes a successful
                // result, and null data becomes the text "null".
                return variables.Select(r => new SnmpResult
                {
                    Oid = r.Id.ToString(),
                    Value = r.Data?.ToString() ?? "null",
                    DataType = r.Data?.GetType().Name,
                    Success = true
                }).ToList();
            }
            catch (OperationCanceledException) when (externalToken.IsCancellationRequested)
            {
                // Rethrows as the caller's own cancellation, so callers see the cancel instead of
                // a result list.
                externalToken.ThrowIfCancellationRequested();
                throw;
            }
            catch (OperationCanceledException)
            {
                // 5-minute CTS timeout — return partial results
                if (variables.Count > 0)
                {
                    // The partial results get one trailing entry with Success false and no Oid,
                    // which marks that the time limit was reached.
                    var results = variables.Select(r => new SnmpResult
                    {
                        Oid = r.Id.ToString(),
                        Value = r.Data?.ToString() ?? "null",
                        DataType = r.Data?.GetType().Name,
                        Success = true
                    }).ToList();
                    results.Add(new SnmpResult { Error = "Walk reached 5-minute limit — partial results returned", Success = false });
                    return results;
                }
                // If nothing arrived before the cancel, a single failed entry is returned.
                return new List<SnmpResult> { new SnmpResult { Error = "Walk timed out — host may be unreachable or SNMP not responding", Success = false } };
            }
            catch (Exception ex)
            {
                // Other errors carry the exception type name, for example "SocketException: "
                // followed by the message.
                var errMsg = ex.GetType().Name + ": " + ex.Message;
                return new List<SnmpResult> { new SnmpResult { Error = errMsg, Success = false } };
            }
        }

        /// <summary>
        /// Reads the whole file and collects each word that comes right before OBJECT-TYPE. Names
        /// are kept once each and returned sorted. Any read error gives an empty list.
        /// </summary>
        public static List<string> ParseMyFile(string filePath)
        {
            var names = new List<string>();
            try
            {
                var content = File.ReadAllText(filePath);
                // For example, the text "sysDescr OBJECT-TYPE" captures "sysDescr".
                var matches = Regex.Matches(content, @"(\w+)\s+OBJECT-TYPE");
                foreach (Match m in matches)
                {
                    if (!names.Contains(m.Groups[1].Value))
                        names.Add(m.Groups[1].Value);
                }
            }
            catch { }
            return names.OrderBy(n => n).ToList();
        }

        /// <summary>
        /// Holds one timer per IP, shared by StartPolling, StopPolling and StopAllPolling.
        /// </summary>
        private static readonly Dictionary<string, System.Timers.Timer> _pollTimers = new();

        public static void StartPolling(string ip, List<SnmpOid> oids, SnmpConfig config, Action<SnmpOid> onUpdate)
        {
            // Stopping first means a second call for the same IP replaces its timer instead of
            // adding another one.
            StopPolling(ip);
            // MIB data is loaded before the GetByOid lookups below.
            MibRepository.LoadAllOids();

            // Pre-resolve polling OIDs: append .0 for scalars
            var resolved = new List<(SnmpOid slot, string pollOid)>();
            foreach (var stored in oids)
            {
                var pollOid = stored.Oid;
                // An OID already ending in ".0", or one that has no MIB entry, is polled
                // unchanged.
                if (!pollOid.EndsWith(".0"))
                {
                    var mibEntry = MibRepository.GetByOid(pollOid);
                    if (mibEntry != null)
                    {
                        // For example, a scalar at 1.3.6.1.2.1.1.1 is polled as 1.3.6.1.2.1.1.1.0.
                        if (mibEntry.IsScalar)
                        {
                            pollOid += ".0";
                        }
                        else if (mibEntry.FullOid == pollOid)
                        {
                            // Check if this is an inline scalar (name followed directly by .0)
                            var lastDot = pollOid.LastIndexOf('.');
                            // For a non-scalar entry matched exactly, the text before the last dot
                            // is looked up as its parent. ".0" is added unless that parent is an
                            // exact-match non-scalar entry, such as a table row.
                            if (lastDot > 0)
                            {
                                var parentOid = pollOid.Substring(0, lastDot);
                                var parent = MibRepository.GetByOid(parentOid);
                                if (parent == null || parent.FullOid != parentOid || parent.IsScalar)
                                {
                                    // No table parent found, or parent is actually a scalar → needs .0
                                    pollOid += ".0";
                                }
                            }
                            else
                            {
                                // An OID with no dot at all always gets ".0".
                                pollOid += ".0";
                            }
                        }
                    }
                }
                resolved.Add((stored, pollOid));
            }

            // Deduplicate: same resolved OID polled once, update all slots sharing it
            var uniquePolls = resolved
                .GroupBy(r => r.pollOid)
                .Select(g => (pollOid: g.Key, slots: g.Select(x => x.slot).ToList()))
                .ToList();

            // Poll every 5 seconds
            var timer = new System.Timers.Timer(5000);
            // The timer raises Elapsed every 5 s whether or not the previous handler has finished.
            // Each pass GETs the unique OIDs one after another.
            timer.Elapsed += async (s, e) =>
            {
                try
                {
                    foreach (var (pollOid, slots) in uniquePolls)
                    {
                        var r = await GetAsync(ip, pollOid, config);
                        if (r.Success)
                        {
                            foreach (var slot in slots)
                            {
                                // Every slot that shares this OID gets the same value and the same
                                // local time, but onUpdate is called only once, with the first
                                // slot. A failed GET leaves the slots unchanged and makes no
                                // callback.
                                slot.LastValue = r.Value;
                                slot.LastUpdate = DateTime.Now;
                            }
                            onUpdate?.Invoke(slots[0]);
                        }
                    }
                }
                catch { }
            };
            timer.Start();
            // The timer is stored under the IP so StopPolling can find and dispose it.
            _pollTimers[ip] = timer;
        }

        /// <summary>
        /// Does nothing for an IP that has no timer.
        /// </summary>
        public static void StopPolling(string ip)
        {
            if (_pollTimers.ContainsKey(ip))
            {
                _pollTimers[ip].Stop();
                _pollTimers[ip].Dispose();
                _pollTimers.Remove(ip);
            }
        }

        /// <summary>
        /// Besides disposing every timer, this also empties MonitoredHosts.
        /// </summary>
        public static void StopAllPolling()
        {
            foreach (var t in _pollTimers.Values)
            {
                t.Stop();
                t.Dispose();
            }
            _pollTimers.Clear();
            MonitoredHosts.Clear();
        }

        public static bool IsEnabled { get; set; } = false;
        public static ObservableCollection<SnmpHost> MonitoredHosts { get; } = new();
    }

    public class SnmpHost
    {
        public string IP { get; set; } = null!;
        public SnmpConfig Config { get; set; } = new();
        public List<SnmpOid> Oids { get; set; } = new();
    }

    public enum SnmpVersion { V1, V2c }

    /// <summary>
    /// GetAsync reads Timeout as seconds. WalkAsync does not read it and uses its own 8-second and
    /// five-minute limits.
    /// </summary>
    public class SnmpConfig
    {
        public SnmpVersion Version { get; set; } = SnmpVersion.V2c;
        public string Community { get; set; } = "public";
        public int Timeout { get; set; } = 5;
    }

    /// <summary>
    /// The polling timer writes LastValue and LastUpdate. StartPolling decides whether to add ".0"
    /// from the MIB entry, not from IsScalar.
    /// </summary>
    public class SnmpOid
    {
        public string Name { get; set; } = null!;
        public string Oid { get; set; } = null!;
        public bool IsScalar { get; set; } = true;
        public string? LastValue { get; set; }
        public DateTime LastUpdate { get; set; }
    }

    /// <summary>
    /// Walk summary entries, such as the time-limit marker, have Success false and no Oid.
    /// </summary>
    public class SnmpResult
    {
        public string? Oid { get; set; }
        public string? Value { get; set; }
        public string? Error { get; set; }
        public bool Success { get; set; }
        public string? DataType { get; set; }
    }
}
