/*
 * The equipment slot layout: which item type each worn slot takes.
 */
using Obvera.Dedicated;
using Xunit;

namespace Obvera.Tests
{
    public class InventoryLayoutTests
    {
        /// <summary>
        /// Slots 6 and 7 both take "ring" but slot 5 does not, "Ring" fails because the type match
        /// is case-sensitive, and slots -1 and 10 as well as a null type never fit.
        /// </summary>
        [Theory]
        [InlineData("head", 0, true)]
        [InlineData("cloak", 5, true)]
        [InlineData("ring", 6, true)]
        [InlineData("ring", 7, true)]
        [InlineData("accessory", 9, true)]
        [InlineData("ring", 5, false)]
        [InlineData("Ring", 7, false)]
        [InlineData("accessory", 10, false)]
        [InlineData("head", -1, false)]
        [InlineData(null, 0, false)]
        public void FitsMatchesTheSlotType(string? type, int slot, bool expected)
        {
            Assert.Equal(expected, InventoryLayout.Fits(type, slot));
        }
    }
}
