using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace NORROMEX
{
    public static class FileAssociationManager
    {
        // Session files are the JSON used by Save/Save As and AutoConnection.
        // Custom extension ".slmch" chosen to avoid conflicts with other apps.
        private const string Extension = ".slmch";
        private const string ProgId    = "NORROMEX.Session";
        private const string FriendlyName = "NORROMEX Session";

        // Notifies the shell that associations changed so Explorer picks up the new icon/association
        private const uint SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;

        [DllImport("shell32.dll", SetLastError = true)]
        private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        /// <summary>
        /// Ensure HKCU\Software\Classes\.slmch maps to our ProgId, and the ProgId's
        /// DefaultIcon + open\command point at the current executable with the file
        /// passed as %1. Idempotent: re-writes values only if they differ from current.
        /// User-scoped (HKCU) — no admin rights needed, per-user registration.
        /// </summary>
        public static void EnsureRegistered()
        {
            try
            {
                string? exePath = GetExecutablePath();
                // Without a resolvable, existing executable nothing is written, so no command can
                // point at a missing file.
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                    return;

                // Prefer .ico (multi-resolution) for DefaultIcon; fall back to .exe's embedded icon
                string iconPath = ResolveIconPath(exePath);

                // Only the open command and the icon are compared, case-insensitively. When both
                // match, no registry writes or shell notification happen.
                if (IsAlreadyRegistered(exePath, iconPath))
                    return;

                using (var root = Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
                {
                    using (var ext = root!.CreateSubKey(Extension))
                    {
                        ext!.SetValue("", ProgId);
                    }

                    using (var prog = root.CreateSubKey(ProgId))
                    {
                        prog!.SetValue("", FriendlyName);

                        using (var iconKey = prog.CreateSubKey("DefaultIcon"))
                        {
                            // Quoted so paths containing spaces are read as one path.
                            iconKey!.SetValue("", $"\"{iconPath}\"");
                        }

                        using (var cmdKey = prog.CreateSubKey(@"shell\open\command"))
                        {
                            // "%1" is quoted so a session file path with spaces reaches the
                            // program as a single argument.
                            cmdKey!.SetValue("", $"\"{exePath}\" \"%1\"");
                        }
                    }
                }

                // Sent only after the writes, so Explorer refreshes icons and associations.
                SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
                Logger.LogConfig("FileAssoc", "Register", $"Registered {Extension} -> {exePath} (icon: {iconPath})");
            }
            catch (Exception ex)
            {
                // Registration failure is logged and swallowed, and a failure while logging is
                // swallowed too. Callers never see an exception.
                try { Logger.LogConfig("FileAssoc", "Register", $"Failed: {ex.Message}"); } catch { }
            }
        }

        private static bool IsAlreadyRegistered(string exePath, string iconPath)
        {
            try
            {
                using var openCmd = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProgId}\shell\open\command");
                using var icon    = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProgId}\DefaultIcon");
                if (openCmd == null || icon == null) return false;

                string? cmd  = openCmd.GetValue("") as string;
                string? ico  = icon.GetValue("")    as string;
                string  wantCmd = $"\"{exePath}\" \"%1\"";
                string  wantIcon = $"\"{iconPath}\"";
                // Any read error counts as not registered, which forces a rewrite.
                return string.Equals(cmd, wantCmd, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(ico, wantIcon, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string? GetExecutablePath()
        {
            try
            {
                // Use the running process's main module — this points to the actual .exe,
                // not the .dll (which Environment.ProcessPath returns under `dotnet NORROMEX.dll`).
                string? mainModule = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrEmpty(mainModule)) return mainModule;
            }
            catch { }
            // An empty result makes EnsureRegistered skip registration.
            return Environment.ProcessPath ?? string.Empty;
        }

        private static string ResolveIconPath(string exePath)
        {
            // Prefer the .ico shipped beside the executable; otherwise use the executable's own icon.
            string? dir = Path.GetDirectoryName(exePath);
            string icoPath = Path.Combine(dir ?? AppContext.BaseDirectory, "Images", "norromex.ico");
            if (File.Exists(icoPath)) return icoPath;
            return exePath;
        }
    }
}
