/*
 * Plot availability: a whole-plot building needs an empty plot, and a field bed needs a plot with
 * no house and a free slot. Buildings are written as "plot:template:slot" joined by spaces. A plot's
 * construction timer stays while one of its buildings is unfinished.
 */
using System;
using System.Linq;
using Obvera.Dedicated;
using Xunit;

namespace Obvera.Tests
{
    [Collection("Engine loop")]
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

        [Fact]
        public void AFinishedBuildingHandsThePlotTimerToAnUnfinishedOne()
        {
            var view = new UnityEngine.GameObject("farm").AddComponent<FarmSettlementView>();
            var catalog = FarmShopCatalogTests.Catalog(1);
            var plots = new[] { new FarmPlotOffer { id = "a", size = 11 } };
            var beds = new[] { new FarmBuilding { plotId = "a", templateId = "field", instanceId = "b0", slot = 0, finishesAt = 500 },
                new FarmBuilding { plotId = "a", templateId = "field", instanceId = "b1", slot = 1, finishesAt = 900 } };
            view.SetBuildings(catalog, beds, plots, 100);
            // The first bed finishes while the second is still built and unchanged: the timer moves onto the second.
            view.SetBuildings(catalog, beds, plots, 600);
            Assert.True(view.TryGetTimerAnchor("a", out var anchor));
            Assert.True(view.TryGetBounds(beds[1], out var site));
            Assert.Equal(new UnityEngine.Vector3(site.center.x, site.max.y, site.max.z), anchor);
        }
    }
}
