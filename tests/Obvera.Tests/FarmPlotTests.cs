/*
 * Plot availability: a whole-plot building needs an empty plot, and a field bed needs a plot with
 * no house and a free slot. Buildings are written as "plot:template:slot" joined by spaces.
 */
using System;
using System.Linq;
using Obvera.Dedicated;
using Xunit;

namespace Obvera.Tests
{
    public class FarmPlotTests
    {
        internal static FarmBuilding[] Buildings(string list) => list.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(b => b.Split(':')).Select(b => new FarmBuilding { plotId = b[0], templateId = b[1], slot = int.Parse(b[2]) }).ToArray();

        [Theory]
        [InlineData("", false, 0, true)]
        [InlineData("b:house:0", false, 0, true)]
        [InlineData("a:field:3", false, 0, false)]
        [InlineData("a:house:0", false, 0, false)]
        [InlineData("a:field:3", true, 3, false)]
        [InlineData("a:field:3", true, 4, true)]
        [InlineData("a:house:0", true, 4, false)]
        [InlineData("b:field:4", true, 4, true)]
        public void AvailableChecksTheSlotOnItsOwnPlot(string buildings, bool field, int slot, bool expected)
        {
            Assert.Equal(expected, new FarmPlotOffer { id = "a" }.Available(Buildings(buildings), field, slot));
        }
    }
}
