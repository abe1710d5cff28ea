/*
 * Checks conversion between coordinates, square numbers and row and column on small grids given as
 * lon0, lat0, dx, dy, cols, rows, including points off the grid and a grid crossing 180°.
 */
using webBoreas;
using Xunit;

namespace webBoreas.Tests
{
    public class GridZoneInfoTests
    {
        [Fact]
        public void SquareNumberAndCoordinatesConvertBothWays()
        {
            var zone = new GridZoneInfo(20, 82, 5, 2, 4, 3);

            // Lat 78 is row (82 − 78) / 2 = 2 and lon 35 is column (35 − 20) / 5 = 3; both cases
            // here fit squares counted from 1 along rows: 2 · 4 + 3 + 1 = 12.
            Assert.Equal(12, zone.GetSquareNumberByCoords(78, 35));
            zone.GetCoordsByIceSquareNumber(12, out double lat, out double lon);
            Assert.Equal(78, lat);
            Assert.Equal(35, lon);
            zone.GetPositionBySquareNumber(12, out int row, out int col);
            Assert.Equal(2, row);
            Assert.Equal(3, col);
        }

        [Fact]
        public void PointOffTheGridHasNoSquare()
        {
            var zone = new GridZoneInfo(20, 82, 5, 2, 4, 3);

            // Lat 84 lies north of the top edge at 82, and lon 40 would be column 4 of a 4-column
            // grid.
            Assert.Equal(-1, zone.GetSquareNumberByCoords(84, 25));
            Assert.Equal(-1, zone.GetSquareNumberByCoords(80, 40));
        }

        [Fact]
        public void GridAcross180HasTwoSubZonesAndWrapsWesternLongitudes()
        {
            var zone = new GridZoneInfo(170, 70, 2, 1, 10, 2);

            Assert.False(zone.SingleZone);
            Assert.Equal(170, zone.SubZones[0].Lon0);
            Assert.Equal(5, zone.SubZones[0].Cols);
            Assert.Equal(-180, zone.SubZones[1].Lon0);
            Assert.Equal(5, zone.SubZones[1].Cols);
            // Lon −176 counts as 184, column (184 − 170) / 2 = 7 of row 0, so the square is 0 · 10
            // + 7 + 1 = 8.
            Assert.Equal(8, zone.GetSquareNumberByCoords(70, -176));
            zone.GetCoordsByIceSquareNumber(8, out double lat, out double lon);
            Assert.Equal(-176, lon);
        }
    }
}
