using System.Diagnostics;
using System.Runtime.CompilerServices;
using NORROMEX;
using Xunit;

// Logger, MibRepository and SessionManager share static state and files
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORROMEX.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>Before any app class reads them: a user's logs, sessions and MIB folder are left alone</summary>
        [ModuleInitializer]
        internal static void UseTemporaryFolders()
        {
            // The process id keeps concurrent test runs in separate folders.
            string root = Path.Combine(Path.GetTempPath(), $"norromex-tests-{Environment.ProcessId}");
            // Set in a module initializer so the variables are in place before any test code runs.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(root, "config")).FullName);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        }
    }

    /// <summary>Debian's snmpd on udp:127.0.0.1:161 (SnmpManager's port is fixed) with the test data's config</summary>
    public sealed class SnmpdFixture : IDisposable
    {
        private readonly Process _snmpd;

        public SnmpdFixture()
        {
            string config = Path.Combine(AppContext.BaseDirectory, "data", "snmpd.conf");
            // -f keeps snmpd in the foreground so Kill stops it; -C skips the default config files
            // so only the test config applies.
            _snmpd = Process.Start(new ProcessStartInfo("/usr/sbin/snmpd", $"-f -C -c {config} -Lf /dev/null udp:127.0.0.1:161")
            {
                UseShellExecute = false
            })!;

            var probe = new SnmpConfig { Timeout = 1 };
            // Up to ten one-second probes while the agent starts; the loop ends at the first
            // answer.
            for (int i = 0; i < 10 && !SnmpManager.GetAsync("127.0.0.1", "1.3.6.1.2.1.1.5.0", probe).Result.Success; i++) { }
            // A probe that never answered does not throw here; only a process that has already
            // exited does.
            if (_snmpd.HasExited)
                throw new InvalidOperationException("snmpd did not start: is udp:127.0.0.1:161 taken by another agent?");
        }

        public void Dispose()
        {
            // Waiting for exit frees the port before another fixture starts snmpd.
            _snmpd.Kill();
            _snmpd.WaitForExit();
        }
    }
}
