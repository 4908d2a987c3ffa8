/*
 * The farm's road rules from the contracts: three road indices per grid pitch (a road strip and two
 * half-plot cells), the ring of cells around a plot, cell ids, the junctions that link bought cells
 * to the wagon road, and sampling along that road. The grid is origin 0, plots 6 wide, roads 2
 * wide, so the pitch is 8 and the plot of block (0, 0) spans 1..7 on both axes.
 */
using System.Linq;
using Obvera.Dedicated;
using Xunit;

namespace Obvera.Tests
{
    public class FarmRoadTests
    {
        static readonly FarmRoadGrid Grid = new FarmRoadGrid { originX = 0, originZ = 0, plotSize = 6, width = 2 };

        static FarmPlotOffer Plot(float x, float z) => new FarmPlotOffer { id = "p", number = 1, gold = 1, requiredLevel = 1, x = x, z = z, size = 6 };

        [Theory]
        [InlineData(0, 0f, 2f)]
        [InlineData(1, 2.5f, 3f)]
        [InlineData(2, 5.5f, 3f)]
        [InlineData(4, 10.5f, 3f)]
        [InlineData(-1, -2.5f, 3f)]
        [InlineData(-3, -8f, 2f)]
        public void CellCentreAndSizeFollowIndexModThree(int index, float center, float size)
        {
            var cell = Grid.Cell(index, index);
            Assert.Equal((center, size, center, size), (cell.x, cell.sizeX, cell.z, cell.sizeZ));
        }

        [Theory]
        [InlineData(4f, 4f, 0, 0)]
        [InlineData(-4f, 12f, -3, 3)]
        public void AroundIsTheTwelveRoadCellsBorderingThePlot(float x, float z, int col, int row)
        {
            var plot = Plot(x, z);
            var cells = Grid.Around(plot).ToArray();
            Assert.Equal(12, cells.Select(c => c.Id).Distinct().Count());
            Assert.All(cells, c => Assert.True(FarmRoadCell.ValidId(c.Id)));
            Assert.All(cells, c => Assert.InRange(c.col - col, 0, 3));
            Assert.All(cells, c => Assert.InRange(c.row - row, 0, 3));
            // Every cell lies outside the plot, touching it at most along an edge.
            Assert.All(cells, c => Assert.True(System.Math.Abs(c.x - x) >= 3 + c.sizeX / 2 - 0.001f || System.Math.Abs(c.z - z) >= 3 + c.sizeZ / 2 - 0.001f));
        }

        [Theory]
        [InlineData(4f, -0.5f, "1_0")]
        [InlineData(7.5f, 7.5f, "3_3")]
        [InlineData(-0.9f, 4.5f, "0_2")]
        [InlineData(4f, 4f, null)]
        [InlineData(4f, -3f, null)]
        public void TryPickFindsTheRingCellUnderThePoint(float x, float z, string? expected)
        {
            bool found = Grid.TryPick(Plot(4, 4), x, z, out var cell);
            Assert.Equal(expected, found ? cell.Id : null);
        }

        [Theory]
        [InlineData("3_0", true, 3, 0)]
        [InlineData("-3_5", true, -3, 5)]
        [InlineData("-1_-3", true, -1, -3)]
        [InlineData("1_1", false, 0, 0)]
        [InlineData("-1_-2", false, 0, 0)]
        [InlineData("03_0", false, 0, 0)]
        [InlineData("+3_0", false, 0, 0)]
        [InlineData("-0_0", false, 0, 0)]
        [InlineData("3_0_0", false, 0, 0)]
        [InlineData("a_0", false, 0, 0)]
        [InlineData("", false, 0, 0)]
        [InlineData(null, false, 0, 0)]
        public void IndicesAcceptOnlyCanonicalRoadCellIds(string? id, bool valid, int col, int row)
        {
            bool ok = FarmRoadCell.Indices(id, out int c, out int r);
            Assert.Equal((valid, col, row), (ok, ok ? c : 0, ok ? r : 0));
        }

        /// <summary>
        /// cells are ids joined by spaces; road is "x,z" points joined by spaces; expected lists the
        /// junction cells and their sides.
        /// </summary>
        [Theory]
        // A run of bought cells along the plot's bottom makes one junction, and the crossing
        // cell wins over the nearer-or-equal plain cells.
        [InlineData("0_0 1_0 2_0 3_0", "-20,-6 20,-6", "0_0:4")]
        // Equal distances keep the first cell of the run.
        [InlineData("1_0 2_0", "-20,-6 20,-6", "1_0:4")]
        // A strictly nearer cell wins among plain cells.
        [InlineData("1_0 2_0", "-20,-7 20,-5", "2_0:4")]
        // A connector never leaves its cell toward a bought neighbour: the outer cell links.
        [InlineData("0_0 0_-1", "-20,-6 20,-6", "0_-1:4")]
        // A connector that would cross the plot is dropped.
        [InlineData("1_3", "-20,0.5 20,0.5", "")]
        // A vertical road links the plot's right column along x.
        [InlineData("3_1 3_2", "14,-20 14,20", "3_1:2")]
        public void JunctionsLinkEachRunOfCellsToTheRoad(string cells, string road, string expected)
        {
            var map = new FarmDefinition
            {
                plots = new[] { Plot(4, 4) },
                roadGrid = Grid,
                road = road.Split(' ').Select(p => p.Split(',')).Select(p => new FarmRoadPoint { x = float.Parse(p[0], System.Globalization.CultureInfo.InvariantCulture), z = float.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture) }).ToArray(),
            };
            var built = cells.Split(' ').Select(id => { FarmRoadCell.Indices(id, out int c, out int r); return Grid.Cell(c, r); });
            var found = FarmRoadJunctions.Find(map, built).Select(j => j.cell.Id + ":" + j.side).OrderBy(s => s);
            Assert.Equal(expected, string.Join(" ", found));
        }

        [Theory]
        [InlineData(-1f, 0f, 0f)]
        [InlineData(0.25f, 5f, 0f)]
        [InlineData(0.5f, 10f, 0f)]
        [InlineData(0.75f, 10f, 5f)]
        [InlineData(1f, 10f, 10f)]
        [InlineData(2f, 10f, 10f)]
        public void WagonRouteSamplesTheRoadBySegment(float fraction, float x, float z)
        {
            var road = new[] { new FarmRoadPoint { x = 0, z = 0 }, new FarmRoadPoint { x = 10, z = 0 }, new FarmRoadPoint { x = 10, z = 10 } };
            var point = FarmWagonRoute.Sample(road, fraction);
            Assert.Equal((x, z), (point.x, point.z));
        }
    }
}
