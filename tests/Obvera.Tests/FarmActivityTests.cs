/*
 * The farm rules the client's farm jobs rest on: the journal's login streak and daily task targets,
 * a field bed's slot under the pointer, a building's upgrade price and the warehouse's stacks of 20.
 */
using Obvera.Dedicated;
using Xunit;

namespace Obvera.Tests
{
    public class FarmActivityTests
    {
        /// <summary>
        /// A claim on the same day keeps the streak (4 stays 4), and a claim the day before
        /// advances it (4 to 5). A streak of 7 wraps to 1, and a two-day gap resets it to 1. Gold
        /// is 25 per streak step, so a streak of 5 pays 125.
        /// </summary>
        [Theory]
        [InlineData(10, 10, 4, 4)]
        [InlineData(10, 9, 4, 5)]
        [InlineData(10, 9, 7, 1)]
        [InlineData(10, 8, 4, 1)]
        public void LoginStreakAdvancesOnTheNextDayWrapsAfterSevenAndResetsAfterAGap(long day, long lastClaim, int streak, int next)
        {
            var state = new FarmActivityState { day = day, lastLoginClaim = lastClaim, loginStreak = streak };
            Assert.Equal(next, state.NextLoginStreak);
            Assert.Equal(25 * next, state.LoginGold);
        }

        /// <summary>
        /// Plant and harvest targets change with the day (day 9: 4 and 6, day 10: 6 and 8, day 11:
        /// 8 and 4), while the wagon task stays at 1.
        /// </summary>
        [Theory]
        [InlineData(9, 4, 6, 1)]
        [InlineData(10, 6, 8, 1)]
        [InlineData(11, 8, 4, 1)]
        public void DailyTargetsRotateByDayAndTheWagonTaskNeedsOne(long day, int plant, int harvest, int wagon)
        {
            var state = new FarmActivityState { day = day };
            Assert.Equal(new[] { plant, harvest, wagon }, new[] { state.TaskTarget(0), state.TaskTarget(1), state.TaskTarget(2) });
        }

        /// <summary>
        /// On a plot of size 6 a building always gets slot 0, and a field point past the edge, such
        /// as (9, -9), still lands on an edge bed.
        /// </summary>
        [Theory]
        [InlineData(false, 5, 5, 0)]
        [InlineData(true, -5, -5, 0)]
        [InlineData(true, 0.5f, 1, 4)]
        [InlineData(true, 9, -9, 2)]
        [InlineData(true, -2, 2, 3)]
        public void ABuildingTakesSlotZeroAndAFieldTheBedUnderThePointClampedToTheEdge(bool field, float x, float z, int slot)
        {
            Assert.Equal(slot, new FarmPlotOffer { size = 6 }.SlotAt(field, x, z));
        }

        [Theory]
        [InlineData(80, 1, 40)]
        [InlineData(80, 2, 80)]
        [InlineData(1, 1, 1)]
        public void UpgradeCostsHalfThePriceTimesTheRankAtLeastOne(int gold, int rank, long cost)
        {
            // Half of 80 gives 40 at rank 1 and 80 at rank 2; half of 1 falls below 1, so the
            // minimum gives 1.
            Assert.Equal(cost, new FarmBuildingOffer { gold = gold }.UpgradeGold(rank));
        }

        [Fact]
        public void StockFillsStacksOfTwentyAndTheLastHoldsTheRest()
        {
            var stock = new FarmStoredCrop { count = 45 };
            // A count of 45 fills two stacks of 20 and one of 5; indices outside 0 to 2 hold
            // nothing.
            Assert.Equal(3, stock.Slots);
            Assert.Equal(new[] { 0, 20, 20, 5, 0 }, new[] { stock.StackQuantity(-1), stock.StackQuantity(0), stock.StackQuantity(1), stock.StackQuantity(2), stock.StackQuantity(3) });
        }
    }
}
