using NORROMEX;
using Xunit;

namespace NORROMEX.Tests
{
    public class GroupTileTests
    {
        [Fact]
        public void PillIsToldOfANewOfflineCountWhenOnlyTheTotalChanges()
        {
            var group = new GroupTile { GroupId = 1, Online = 2, Total = 3 };
            var changed = new List<string?>();
            group.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

            // Only Total changes here, yet the pill's text must still be reported as changed.
            group.Total = 5;

            Assert.Contains(nameof(GroupTile.PillText), changed);
            Assert.Equal("2 / 3", group.PillText);
        }
    }
}
