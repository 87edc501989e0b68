using NORROMEX;
using Xunit;

namespace NORROMEX.Tests
{
    public class SnmpOidConfigTests
    {
        [Theory]
        [InlineData(AlertConditionType.ValueChanged, "", "5", null, false)]
        [InlineData(AlertConditionType.ValueChanged, "", "5", "4", true)]
        [InlineData(AlertConditionType.ValueChanged, "", "5", "5", false)]
        [InlineData(AlertConditionType.GreaterThan, "70", "71", null, true)]
        [InlineData(AlertConditionType.GreaterThan, "70", "70", null, false)]
        [InlineData(AlertConditionType.GreaterThan, "70", "hot", null, false)]
        [InlineData(AlertConditionType.LessThan, "20", "19.5", null, true)]
        [InlineData(AlertConditionType.LessThan, "20", "20", null, false)]
        [InlineData(AlertConditionType.Equal, "up", "up", null, true)]
        [InlineData(AlertConditionType.Equal, "up", "down", null, false)]
        [InlineData(AlertConditionType.NotEqual, "2", "3", null, true)]
        [InlineData(AlertConditionType.NotEqual, "2", "2", null, false)]
        [InlineData(AlertConditionType.PercentIncrease, "10", "110", "100", true)]
        [InlineData(AlertConditionType.PercentIncrease, "10", "109", "100", false)]
        [InlineData(AlertConditionType.PercentIncrease, "10", "110", null, false)]
        [InlineData(AlertConditionType.PercentDecrease, "10", "90", "100", true)]
        [InlineData(AlertConditionType.PercentDecrease, "10", "110", "100", false)]
        public void RuleHoldsForItsCondition(AlertConditionType type, string threshold, string value, string? lastValue, bool holds)
        {
            var rule = new SnmpOidConfig { AlertType = type, ThresholdValue = threshold };

            Assert.Equal(holds, rule.IsTriggered(value, lastValue));
        }
    }
}
