using NORROMEX;
using Xunit;

namespace NORROMEX.Tests
{
    /// <summary>
    /// Every test here talks to the snmpd that SnmpdFixture starts on 127.0.0.1.
    /// </summary>
    public class SnmpManagerTests : IClassFixture<SnmpdFixture>
    {
        private const string Agent = "127.0.0.1";
        /// <summary>
        /// A short timeout so a test against an agent that does not answer ends quickly.
        /// </summary>
        private readonly SnmpConfig _config = new() { Timeout = 2 };

        [Fact]
        public async Task GetReadsTheConfiguredText()
        {
            var result = await SnmpManager.GetAsync(Agent, "1.3.6.1.2.1.1.6.0", _config);

            Assert.True(result.Success, result.Error);
            // Expected text is whatever the fixture's snmpd.conf sets for this object.
            Assert.Equal("Lab rack 7", result.Value);
            Assert.Equal("OctetString", result.DataType);
        }

        [Fact]
        public async Task GetThatNoAgentAnswersFailsWithAnError()
        {
            // snmpd does not answer a community it does not know
            var result = await SnmpManager.GetAsync(Agent, "1.3.6.1.2.1.1.5.0", new SnmpConfig { Community = "wrong", Timeout = 1 });

            Assert.False(result.Success);
            Assert.False(string.IsNullOrEmpty(result.Error));
        }

        [Fact]
        public async Task WalkReturnsTheSystemGroupInOrder()
        {
            var results = await SnmpManager.WalkAsync(Agent, "1.3.6.1.2.1.1", _config);

            // Every result stays under the requested subtree, so the walk stops at the subtree's
            // end.
            Assert.All(results, r => Assert.True(r.Success, r.Error));
            Assert.All(results, r => Assert.StartsWith("1.3.6.1.2.1.1.", r.Oid));
            Assert.Contains(results, r => r.Oid == "1.3.6.1.2.1.1.5.0" && r.Value == "norromex-test");
            Assert.Contains(results, r => r.Oid == "1.3.6.1.2.1.1.3.0" && r.DataType == "TimeTicks" && uint.TryParse(r.Value, out _));
            // OIDs are compared as numbers arc by arc; string order would put .10 before .2.
            var arcs = results.Select(r => r.Oid!.Split('.').Select(int.Parse).ToArray()).ToList();
            for (int i = 1; i < arcs.Count; i++)
                Assert.True(Compare(arcs[i - 1], arcs[i]) < 0, $"{results[i - 1].Oid} before {results[i].Oid}");
        }

        [Fact]
        public async Task PollingAScalarGivenWithoutInstanceFillsLastValue()
        {
            // Given without .0, polling must still read the scalar's value.
            var sysName = new SnmpOid { Name = "sysName", Oid = "1.3.6.1.2.1.1.5" };
            var updated = new TaskCompletionSource<SnmpOid>();
            try
            {
                SnmpManager.StartPolling(Agent, new List<SnmpOid> { sysName }, _config, oid => updated.TrySetResult(oid));

                // The callback receives the same SnmpOid object, with LastValue filled in.
                var first = await updated.Task.WaitAsync(TimeSpan.FromSeconds(15));
                Assert.Same(sysName, first);
                Assert.Equal("norromex-test", sysName.LastValue);
            }
            finally
            {
                // Stopped in finally so polling of this agent does not outlive the test.
                SnmpManager.StopPolling(Agent);
            }
        }

        /// <summary>
        /// A shorter OID that is a prefix of a longer one sorts first.
        /// </summary>
        private static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Length.CompareTo(b.Length);
        }
    }
}
