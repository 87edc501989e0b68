/*
 * Records three kinds of events (uptime checks, configuration actions, and SNMP alerts and clears)
 * either into an in-memory session object or, when no session is set, into three CSV files under
 * the user's application data folder. Each logging, reading, exporting and clearing method first
 * tests the same pair of static fields: with a session set through SetSession, the work goes to
 * the session's lists, otherwise to the files, each file guarded by its own lock object. The
 * static constructor creates the folder and header-only files before first use. Reads parse rows
 * back with a small quote-aware CSV parser and return them newest first by sorting the timestamp
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NORROMEX
{
    public static class Logger
    {
        // Session management
        private static SessionManager.SessionData? _currentSession = null;
        /// <summary>
        /// Kept in step with _currentSession by SetSession and ClearSession; every branch below
        /// tests both this flag and the null check.
        /// </summary>
        private static bool _useSessionLogs = false;

        /// <summary>
        /// ApplicationData resolves per user, so each user account gets its own Logs folder.
        /// </summary>
        private static readonly string AppDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NORROMEX",
            "Logs");

        /// <summary>
        /// The header text for each file is written in InitializeFiles and again in the matching
        /// Clear method, and its column order must match the indexes read back in the Get methods.
        /// </summary>
        private static readonly string UptimeLogFile = Path.Combine(AppDataPath, "uptime_logs.csv");
        private static readonly string ConfigLogFile = Path.Combine(AppDataPath, "config_logs.csv");
        private static readonly string SnmpAlertLogFile = Path.Combine(AppDataPath, "snmp_alert_logs.csv");

        /// <summary>
        /// One lock per file, so appending an uptime row never waits on a config or SNMP write;
        /// only the file branches take these locks.
        /// </summary>
        private static readonly object UptimeLock = new object();
        private static readonly object ConfigLock = new object();
        private static readonly object SnmpAlertLock = new object();

        // Set current session for logging
        public static void SetSession(SessionManager.SessionData? session)
        {
            // Passing null has the same effect as ClearSession.
            _currentSession = session;
            _useSessionLogs = session != null;
        }

        // Clear session (back to default mode)
        public static void ClearSession()
        {
            _currentSession = null;
            _useSessionLogs = false;
        }

        // Check if session logging is active
        public static bool HasActiveSession => _useSessionLogs && _currentSession != null;

        /// <summary>
        /// Runs once, before any Logger member is first used, so the folder and all three files
        /// exist before any append or copy.
        /// </summary>
        static Logger()
        {
            Directory.CreateDirectory(AppDataPath);
            InitializeFiles();
        }

        private static void InitializeFiles()
        {
            // An existing file is left as it is, so rows from earlier runs survive a restart; only
            // a missing file gets a fresh header.
            if (!File.Exists(UptimeLogFile))
            {
                File.WriteAllText(UptimeLogFile, "Timestamp,IPAddress,HostName,Status,ResponseTime\n");
            }

            if (!File.Exists(ConfigLogFile))
            {
                File.WriteAllText(ConfigLogFile, "Timestamp,Action,Target,Details\n");
            }

            if (!File.Exists(SnmpAlertLogFile))
            {
                File.WriteAllText(SnmpAlertLogFile, "Timestamp,IPAddress,HostName,OidName,Status,Details\n");
            }
        }

        public static void LogUptime(string ip, string hostName, bool isOnline, long responseTime)
        {
            // Fixed-width, zero-padded fields from year down to second make string order match
            // time order, which the Get and Export methods rely on when they sort by Timestamp as
            // a string.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string status = isOnline ? "Online" : "Offline";
            // Offline results ignore responseTime entirely; an online result with 12 becomes
            // "12ms".
            string responseTimeStr = isOnline ? $"{responseTime}ms" : "N/A";

            // Use session storage if active
            if (_useSessionLogs && _currentSession != null)
            {
                // Session entries hold the same formatted strings as the CSV columns, so readers
                // get identical values in either mode.
                _currentSession.UptimeLogs.Add(new SessionManager.UptimeLogEntry
                {
                    Timestamp = timestamp,
                    IPAddress = ip,
                    HostName = hostName,
                    Status = status,
                    ResponseTime = responseTimeStr
                });
                // In session mode nothing is written to disk.
                return;
            }

            // Fall back to CSV logging
            string logEntry = $"{timestamp},{ip},\"{hostName.Replace("\"", "\"\"")}\",{status},{responseTimeStr}\n";

            // Serialises this append with reads, exports and clears of the same file within this
            // process.
            lock (UptimeLock)
            {
                File.AppendAllText(UptimeLogFile, logEntry);
            }
        }

        public static void LogConfig(string action, string target, string details = "")
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Use session storage if active
            if (_useSessionLogs && _currentSession != null)
            {
                _currentSession.ConfigLogs.Add(new SessionManager.ConfigLogEntry
                {
                    Timestamp = timestamp,
                    Action = action,
                    Target = target,
                    Details = details
                });
                return;
            }

            // Fall back to CSV logging
            string logEntry = $"{timestamp},{action},{target},\"{details.Replace("\"", "\"\"")}\"\n";

            lock (ConfigLock)
            {
                File.AppendAllText(ConfigLogFile, logEntry);
            }
        }

        public static void LogSnmpAlert(string ip, string hostName, string oidName, string alertMessage, string value)
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string status = "ALERT";
            // Folds the message and the value into one field, e.g. "High load" and "95" give "High
            // load (Value: 95)".
            string details = $"{alertMessage} (Value: {value})";

            // Use session storage if active
            if (_useSessionLogs && _currentSession != null)
            {
                _currentSession.SnmpAlertLogs.Add(new SessionManager.SnmpAlertLogEntry
                {
                    Timestamp = timestamp,
                    IPAddress = ip,
                    HostName = hostName,
                    OidName = oidName,
                    Status = status,
                    Details = details
                });
                return;
            }

            // Fall back to CSV logging
            string logEntry = $"{timestamp},{ip},\"{hostName.Replace("\"", "\"\"")}\",\"{oidName.Replace("\"", "\"\"")}\",{status},\"{details.Replace("\"", "\"\"")}\"\n";

            lock (SnmpAlertLock)
            {
                File.AppendAllText(SnmpAlertLogFile, logEntry);
            }
        }

        /// <summary>
        /// Shares the alert file, lock and session list with LogSnmpAlert; rows are told apart only
        /// by the CLEAR status, and details is stored unchanged.
        /// </summary>
        public static void LogSnmpClear(string ip, string hostName, string oidName, string details)
        {
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Use session storage if active
            if (_useSessionLogs && _currentSession != null)
            {
                _currentSession.SnmpAlertLogs.Add(new SessionManager.SnmpAlertLogEntry
                {
                    Timestamp = timestamp,
                    IPAddress = ip,
                    HostName = hostName,
                    OidName = oidName,
                    Status = "CLEAR",
                    Details = details
                });
                return;
            }

            // Fall back to CSV logging
            string logEntry = $"{timestamp},{ip},\"{hostName.Replace("\"", "\"\"")}\",\"{oidName.Replace("\"", "\"\"")}\",CLEAR,\"{details.Replace("\"", "\"\"")}\"\n";

            lock (SnmpAlertLock)
            {
                File.AppendAllText(SnmpAlertLogFile, logEntry);
            }
        }

        public static List<SessionManager.UptimeLogEntry> GetUptimeLogs()
        {
            // Return session data if active
            if (_useSessionLogs && _currentSession != null)
            {
                // Returns a new sorted list, so the caller cannot reorder the session list, but
                // the entry objects are the same ones the session holds.
                return _currentSession.UptimeLogs.OrderByDescending(l => l.Timestamp).ToList();
            }

            // Fall back to CSV data
            var logs = new List<SessionManager.UptimeLogEntry>();

            // The file can be missing if it was deleted after the static constructor ran; the
            // result is then empty.
            if (!File.Exists(UptimeLogFile))
                return logs;

            lock (UptimeLock)
            {
                // Reading under the lock keeps a concurrent append in this process from landing
                // mid-read; Skip(1) drops the header row.
                var lines = File.ReadAllLines(UptimeLogFile).Skip(1);  // Skip header

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // ParseCsvLine undoes the quoting written by LogUptime.
                    var parts = ParseCsvLine(line);
                    // Rows with fewer than five fields are skipped, and any extra fields are
                    // ignored.
                    if (parts.Length >= 5)
                    {
                        logs.Add(new SessionManager.UptimeLogEntry
                        {
                            Timestamp = parts[0],
                            IPAddress = parts[1],
                            HostName = parts[2],
                            Status = parts[3],
                            ResponseTime = parts[4]
                        });
                    }
                }
            }

            // Rows come from the file oldest first; sorting the timestamp strings puts the newest
            // first.
            return logs.OrderByDescending(l => l.Timestamp).ToList();
        }

        public static List<SessionManager.ConfigLogEntry> GetConfigLogs()
        {
            // Return session data if active
            if (_useSessionLogs && _currentSession != null)
            {
                return _currentSession.ConfigLogs.OrderByDescending(l => l.Timestamp).ToList();
            }

            // Fall back to CSV data
            var logs = new List<SessionManager.ConfigLogEntry>();

            if (!File.Exists(ConfigLogFile))
                return logs;

            lock (ConfigLock)
            {
                // Same read pattern as GetUptimeLogs: the read is under the lock and the header
                // row is skipped.
                var lines = File.ReadAllLines(ConfigLogFile).Skip(1);  // Skip header

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    var parts = ParseCsvLine(line);
                    // Four fields are needed; details comes back with its doubled quotes
                    // collapsed.
                    if (parts.Length >= 4)
                    {
                        logs.Add(new SessionManager.ConfigLogEntry
                        {
                            Timestamp = parts[0],
                            Action = parts[1],
                            Target = parts[2],
                            Details = parts[3]
                        });
                    }
                }
            }

            return logs.OrderByDescending(l => l.Timestamp).ToList();
        }

        /// <summary>
        /// Session mode writes a fresh CSV with the same header and quoting as LogUptime, newest
        /// first, while file mode copies the log file unchanged, so its rows stay in append order.
        /// </summary>
        public static void ExportUptimeLogs(string destinationPath)
        {
            // Export from session if active
            if (_useSessionLogs && _currentSession != null)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Timestamp,IPAddress,HostName,Status,ResponseTime");

                foreach (var log in _currentSession.UptimeLogs.OrderByDescending(l => l.Timestamp))
                {
                    sb.AppendLine($"{log.Timestamp},{log.IPAddress},\"{log.HostName.Replace("\"", "\"\"")}\",{log.Status},{log.ResponseTime}");
                }

                File.WriteAllText(destinationPath, sb.ToString());
            }
            else
            {
                // Fall back to CSV export
                lock (UptimeLock)
                {
                    // Overwrites any existing destination; File.Copy throws if the source file is
                    // missing.
                    File.Copy(UptimeLogFile, destinationPath, overwrite: true);
                }
            }
        }

        public static void ExportConfigLogs(string destinationPath)
        {
            // Export from session if active
            if (_useSessionLogs && _currentSession != null)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Timestamp,Action,Target,Details");

                foreach (var log in _currentSession.ConfigLogs.OrderByDescending(l => l.Timestamp))
                {
                    // Escape quotes in details
                    string escapedDetails = log.Details.Replace("\"", "\"\"");
                    // Quoting matches LogConfig, so the export reads back the same way as the log
                    // file.
                    sb.AppendLine($"{log.Timestamp},{log.Action},{log.Target},\"{escapedDetails}\"");
                }

                File.WriteAllText(destinationPath, sb.ToString());
            }
            else
            {
                // Fall back to CSV export
                lock (ConfigLock)
                {
                    File.Copy(ConfigLogFile, destinationPath, overwrite: true);
                }
            }
        }

        /// <summary>
        /// Session mode empties the list; file mode rewrites the file with only its header,
        /// matching InitializeFiles, so later appends and reads keep working.
        /// </summary>
        public static void ClearUptimeLogs()
        {
            // Clear session data if active
            if (_useSessionLogs && _currentSession != null)
            {
                _currentSession.UptimeLogs.Clear();
            }
            else
            {
                // Clear CSV file
                lock (UptimeLock)
                {
                    // Must match the header in InitializeFiles because the Get methods skip
                    // exactly one line.
                    File.WriteAllText(UptimeLogFile, "Timestamp,IPAddress,HostName,Status,ResponseTime\n");
                }
            }
        }

        public static void ClearConfigLogs()
        {
            // Clear session data if active
            if (_useSessionLogs && _currentSession != null)
            {
                _currentSession.ConfigLogs.Clear();
            }
            else
            {
                // Clear CSV file
                lock (ConfigLock)
                {
                    // Rewrites the file with only its header, the same text as InitializeFiles.
                    File.WriteAllText(ConfigLogFile, "Timestamp,Action,Target,Details\n");
                }
            }
        }

        public static List<SessionManager.SnmpAlertLogEntry> GetSnmpAlertLogs()
        {
            // Return session data if active
            if (_useSessionLogs && _currentSession != null)
            {
                // The list holds both ALERT and CLEAR entries in one timestamp-sorted sequence.
                return _currentSession.SnmpAlertLogs.OrderByDescending(l => l.Timestamp).ToList();
            }

            // Fall back to CSV data
            var logs = new List<SessionManager.SnmpAlertLogEntry>();

            if (!File.Exists(SnmpAlertLogFile))
                return logs;

            lock (SnmpAlertLock)
            {
                var lines = File.ReadAllLines(SnmpAlertLogFile).Skip(1);  // Skip header

                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;

                    // Simple CSV parsing that handles quoted fields
                    var parts = ParseCsvLine(line);
                    // Six fields are needed; quoted host name, OID name and details may themselves
                    // contain commas.
                    if (parts.Length >= 6)
                    {
                        logs.Add(new SessionManager.SnmpAlertLogEntry
                        {
                            Timestamp = parts[0],
                            IPAddress = parts[1],
                            HostName = parts[2],
                            OidName = parts[3],
                            Status = parts[4],
                            Details = parts[5]
                        });
                    }
                }
            }

            return logs.OrderByDescending(l => l.Timestamp).ToList();
        }

        public static void ExportSnmpAlertLogs(string destinationPath)
        {
            // Export from session if active
            if (_useSessionLogs && _currentSession != null)
            {
                var sb = new StringBuilder();
                sb.AppendLine("Timestamp,IPAddress,HostName,OidName,Status,Details");

                // Each exported row uses the same column order and quoting as the SNMP alert and
                // clear log rows.
                foreach (var log in _currentSession.SnmpAlertLogs.OrderByDescending(l => l.Timestamp))
                {
                    string escapedDetails = log.Details.Replace("\"", "\"\"");
                    string escapedOidName = log.OidName.Replace("\"", "\"\"");
                    sb.AppendLine($"{log.Timestamp},{log.IPAddress},\"{log.HostName.Replace("\"", "\"\"")}\",\"{escapedOidName}\",{log.Status},\"{escapedDetails}\"");
                }

                File.WriteAllText(destinationPath, sb.ToString());
            }
            else
            {
                // Fall back to CSV export
                lock (SnmpAlertLock)
                {
                    // Copies ALERT and CLEAR rows together, in the order they were appended.
                    File.Copy(SnmpAlertLogFile, destinationPath, overwrite: true);
                }
            }
        }

        public static void ClearSnmpAlertLogs()
        {
            // Clear session data if active
            if (_useSessionLogs && _currentSession != null)
            {
                _currentSession.SnmpAlertLogs.Clear();
            }
            else
            {
                // Clear CSV file
                lock (SnmpAlertLock)
                {
                    // Header text matches InitializeFiles and the six columns GetSnmpAlertLogs
                    // expects.
                    File.WriteAllText(SnmpAlertLogFile, "Timestamp,IPAddress,HostName,OidName,Status,Details\n");
                }
            }
        }

        // Update hostname in session uptime logs
        public static void UpdateHostNameInUptimeLogs(string ip, string newName)
        {
            // Only session entries are updated; in file mode the call returns without changing
            // anything.
            if (!_useSessionLogs || _currentSession == null)
                return;

            // Matches the exact IP string and touches only uptime entries, not SNMP alert entries
            // with the same address.
            var entries = _currentSession.UptimeLogs.Where(l => l.IPAddress == ip);
            foreach (var entry in entries)
            {
                // Assigning HostName does not change IPAddress, so the lazy Where sequence is not
                // disturbed while foreach walks it.
                entry.HostName = newName;
            }
        }

        // Simple CSV line parser that handles quoted fields
        private static string[] ParseCsvLine(string line)
        {
            // Splits on commas outside quotes; for a,"b ""c"", d",e the fields are a, then b "c",
            // d, then e.
            var result = new List<string>();
            bool inQuotes = false;
            var current = new StringBuilder();

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                // Only inside quotes does a doubled quote become one literal quote; the index
                // skips the second quote so it is not read as a closing quote.
                if (c == '"' && inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"'); // "" inside quotes is one quote
                    i++;
                }
                else if (c == '"')
                {
                    // A lone quote only toggles quoting and is never kept, so the quotes around a
                    // field vanish.
                    inQuotes = !inQuotes;
                }
                else if (c == ',' && !inQuotes)
                {
                    // Only a comma outside quotes ends a field; inside quotes it is appended as
                    // text.
                    result.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            // The last field has no comma after it, so it is added here; a trailing comma
            // therefore yields a final empty field.
            result.Add(current.ToString());
            return result.ToArray();
        }
    }
}
