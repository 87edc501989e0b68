/*
 * Persists the host map and its logs as indented, camel-cased JSON under the user's application
 * data folder, and tracks whether there are unsaved edits. The static constructor fixes the
 * autosave and recovery paths and creates the sessions folder before any member is used. One
 * SaveSession overload builds a fresh SessionData from a host list and defaults to the autosave
 * file. The other writes a caller-supplied SessionData, and only to a user-chosen file.
 * LastSavedPath is the state these overloads and IsNewSession share, and LoadSession reads the
 * same format back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;

namespace NORROMEX
{
    /// <summary>
    /// Session Manager for saving/loading NORROMEX configuration
    /// </summary>
    public static class SessionManager
    {
        /// <summary>
        /// Resolved per user: the application data folder, then NORROMEX, then Sessions.
        /// </summary>
        private static readonly string DefaultSessionsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NORROMEX", "Sessions");

        public static readonly string AutoSaveFile;
        public static readonly string RecoveryPath;
        public static readonly string RecoveryFile;

        /// <summary>
        /// Unsaved-changes flag, false at start and changed through MarkDirty and ClearDirty.
        /// Saving does not touch it by itself.
        /// </summary>
        private static bool _isDirty;

        // File extension for NORROMEX configuration files
        public const string SessionFileExtension = "slmch";
        /// <summary>
        /// Standard file-dialog filter string: descriptions and patterns alternate, separated by
        /// bars, giving two entries.
        /// </summary>
        public const string SessionFileFilter =
            "NORROMEX Files (*.slmch)|*.slmch|All Files (*.*)|*.*";

        // Last saved file path
        public static string? LastSavedPath { get; set; } = AutoSaveFile;

        #region Static Constructor
        
        /// <summary>
        /// Runs once before the first use of any member. If creating the folder throws, the type
        /// fails to initialise, and every later access to SessionManager throws
        /// TypeInitializationException.
        /// </summary>
        static SessionManager()
        {
            AutoSaveFile = Path.Combine(DefaultSessionsPath, "autosave.json");
            RecoveryPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "NORROMEX", "Recovery");
            RecoveryFile = Path.Combine(RecoveryPath, "recovery_temp.json");
            _isDirty = false;

            // Ensure default sessions directory exists
            Directory.CreateDirectory(DefaultSessionsPath);
        }
        
        #endregion

        /// <summary>
        /// Root object of a session file. Properties missing from a loaded file keep these
        /// initialisers, so a file without SNMP sections loads with empty lists and SNMP mode off.
        /// </summary>
        public class SessionData
        {
            public string Version { get; set; } = "1.1.0";
            public DateTime SavedAt { get; set; }
            public List<HostData> Hosts { get; set; } = new();
            public WindowStateData WindowState { get; set; } = new();
            public List<ConfigLogEntry> ConfigLogs { get; set; } = new();
            public List<UptimeLogEntry> UptimeLogs { get; set; } = new();
            public List<SnmpAlertLogEntry> SnmpAlertLogs { get; set; } = new();
            public bool SnmpModeEnabled { get; set; }
            public List<SnmpHostData> SnmpHosts { get; set; } = new();
        }

        public class ConfigLogEntry
        {
            public string Timestamp { get; set; } = "";
            public string Action { get; set; } = "";
            public string Target { get; set; } = "";
            public string Details { get; set; } = "";
        }

        public class UptimeLogEntry
        {
            public string Timestamp { get; set; } = "";
            public string IPAddress { get; set; } = "";
            public string HostName { get; set; } = "";
            public string Status { get; set; } = "";
            public string ResponseTime { get; set; } = "";
        }

        public class SnmpAlertLogEntry
        {
            public string Timestamp { get; set; } = "";
            public string IPAddress { get; set; } = "";
            public string HostName { get; set; } = "";
            public string OidName { get; set; } = "";
            public string Status { get; set; } = "";
            public string Details { get; set; } = "";
        }

        public class HostData
        {
            public string IP { get; set; } = "";
            public string Name { get; set; } = "";
            public double X { get; set; }
            public double Y { get; set; }
            public int GroupId { get; set; }
            public string UpSound { get; set; } = "";
            public string DownSound { get; set; } = "";
            public int ZIndex { get; set; }
        }

        public class WindowStateData
        {
            public double Width { get; set; } = 1200;
            public double Height { get; set; } = 800;
        }

        #region Save/Load Methods

        /// <summary>
        /// Save current configuration to JSON file (overwrites if exists)
        /// </summary>
        public static void SaveSession(List<HostData> hosts, string? filePath = null)
        {
            // Without a path this writes the autosave file and leaves LastSavedPath unchanged, so
            // IsNewSession and the other overload still refer to the user's chosen file.
            var path = filePath ?? AutoSaveFile;
            if (filePath != null) LastSavedPath = path; // an auto-save keeps the user's file

            // Only hosts and window size are filled in; logs and SNMP data are written as empty
            // lists and SnmpModeEnabled as false, so overwriting a file that held them discards
            // them. The size is 80% of the work area, not the live window: a 1920 by 1040 work
            // area stores 1536 by 832.
            var sessionData = new SessionData
            {
                SavedAt = DateTime.Now,
                Hosts = hosts,
                WindowState = new WindowStateData
                {
                    Width = System.Windows.SystemParameters.WorkArea.Width * 0.8,
                    Height = System.Windows.SystemParameters.WorkArea.Height * 0.8
                }
            };

            string json = JsonSerializer.Serialize(sessionData, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            // Overwrites any existing file. A missing parent directory makes WriteAllText throw;
            // the autosave folder is created at startup, so the autosave path avoids this.
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Save using existing SessionData (preserves logs and other data)
        /// </summary>
        public static void SaveSession(SessionData sessionData, string? filePath = null)
        {
            // Falls back to the last user-chosen path. A null or empty result, or the autosave
            // file itself, is refused, so this overload never writes autosave.json; for example,
            // calling it with no path before any user save throws.
            var path = filePath ?? LastSavedPath;
            if (string.IsNullOrEmpty(path) || path == AutoSaveFile)
            {
                throw new InvalidOperationException("No file path specified for save");
            }
            LastSavedPath = path;
            // Stamps the caller's object in place, so the caller also sees the new SavedAt.
            sessionData.SavedAt = DateTime.Now;

            // Uses the same options as the other overload, so both write property names that
            // LoadSession can match.
            string json = JsonSerializer.Serialize(sessionData, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });

            File.WriteAllText(path, json);
        }

        /// <summary>
        /// Load session from JSON file
        /// </summary>
        public static SessionData? LoadSession(string filePath)
        {
            // Gives a FileNotFoundException that carries this message and the path.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Session file not found", filePath);
            }

            string json = File.ReadAllText(filePath);
            // The naming policy must match the one used on save, because property matching is
            // case-sensitive by default. Malformed JSON throws JsonException, and a file
            // containing only null returns null.
            return JsonSerializer.Deserialize<SessionData>(json, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }

        /// <summary>
        /// Check if auto-save exists
        /// </summary>
        public static bool HasAutoSave()
        {
            return File.Exists(AutoSaveFile);
        }

        /// <summary>
        /// Clear auto-save
        /// </summary>
        public static void ClearAutoSave()
        {
            if (File.Exists(AutoSaveFile))
            {
                File.Delete(AutoSaveFile);
            }
            // Deleting the autosave also removes the recovery file, so HasAutoSave and
            // HasRecoveryFile both report false afterwards.
            ClearRecovery();
        }
        #endregion

        #region Recovery

        /// <summary>
        /// Clear recovery file
        /// </summary>
        public static void ClearRecovery()
        {
            if (File.Exists(RecoveryFile))
                File.Delete(RecoveryFile);
        }

        /// <summary>
        /// Check if recovery file exists
        /// </summary>
        public static bool HasRecoveryFile()
        {
            return File.Exists(RecoveryFile);
        }

        #endregion

        #region Dirty Flag - Unsaved Changes Tracking

        public static bool IsDirty
        {
            get => _isDirty;
            private set => _isDirty = value;
        }

        /// <summary>
        /// Mark that there are unsaved changes
        /// </summary>
        public static void MarkDirty()
        {
            _isDirty = true;
        }

        /// <summary>
        /// Clear dirty flag after saving
        /// </summary>
        public static void ClearDirty()
        {
            _isDirty = false;
        }

        /// <summary>
        /// Check if there are unsaved changes
        /// </summary>
        public static bool HasUnsavedChanges()
        {
            return _isDirty;
        }

        /// <summary>
        /// Check if this is a brand new session (never saved)
        /// </summary>
        public static bool IsNewSession()
        {
            // True until a save has gone to a file other than autosave.json. Autosaving through
            // the host-list overload never changes this answer.
            return string.IsNullOrEmpty(LastSavedPath) || LastSavedPath == AutoSaveFile;
        }

        #endregion

        /// <summary>
        /// SNMP settings and cached walk results for one host, identified by its IP string.
        /// </summary>
        public class SnmpHostData
        {
            public string IP { get; set; } = "";
            public SnmpConfigData Config { get; set; } = new();
            public List<SnmpOidData> Oids { get; set; } = new();
            public List<SnmpOidConfigData> OidConfigs { get; set; } = new();
            public List<SnmpWalkResultData> WalkResults { get; set; } = new();
        }

        public class SnmpWalkResultData
        {
            public string Oid { get; set; } = "";
            public string Value { get; set; } = "";
            public string DataType { get; set; } = "";
        }

        public class SnmpConfigData
        {
            public int Version { get; set; } = 1;
            public string Community { get; set; } = "public";
            public int Timeout { get; set; } = 30;
        }

        public class SnmpOidData
        {
            public string Name { get; set; } = "";
            public string Oid { get; set; } = "";
            public bool IsScalar { get; set; } = true;
        }

        /// <summary>
        /// Per-OID alert settings. AlertType and SoundType are stored as plain integers, and a
        /// missing volume loads as 0.5.
        /// </summary>
        public class SnmpOidConfigData
        {
            public string Name { get; set; } = "";
            public string Oid { get; set; } = "";
            public string Syntax { get; set; } = "";
            public string Category { get; set; } = "general";
            public int AlertType { get; set; }
            public int SoundType { get; set; }
            public string ThresholdValue { get; set; } = "";
            public string AlertMessage { get; set; } = "";
            public double Volume { get; set; } = 0.5;
            public string CustomSoundPath { get; set; } = "";
        }
    }
}
