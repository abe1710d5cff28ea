/*
 * Checks the geodesic calculator on one known case in both directions. The inverse problem must
 * give the distance and initial azimuth between the two points. The direct problem, from the start
 * along that azimuth and distance, must land back on the end point to six decimals of a degree.
 */
using webBoreas;
using Xunit;

namespace webBoreas.Tests
{
    /// <summary>
    /// Vincenty's own example: Flinders Peak to Buninyong, 54972.271 m at 306°52'05.37"
    /// </summary>
    public class GeoCalculatorTests
    {
        private static readonly GlobalCoordinates FlindersPeak = new GlobalCoordinates(new Angle(-37.951033417), new Angle(144.424867889));
        private static readonly GlobalCoordinates Buninyong = new GlobalCoordinates(new Angle(-37.652821139), new Angle(143.926495528));
        /// <summary>
        /// 306°52'05.37" in decimal degrees: 306 + 52/60 + 5.37/3600 = 306.868158333.
        /// </summary>
        private const double Azimuth = 306.868158333;

        [Fact]
        public void InverseGivesDistanceAndAzimuth()
        {
            var curve = GeoCalculator.CalculateGeodeticCurve(FlindersPeak, Buninyong);

            Assert.Equal(54972.271, curve.EllipsoidalDistance, 3);
            Assert.Equal(Azimuth, curve.Azimuth.Degrees, 5);
            // Coincident points must give exactly zero, with no tolerance.
            Assert.Equal(0, GeoCalculator.CalculateGeodeticCurve(Buninyong, Buninyong).EllipsoidalDistance);
        }

        [Fact]
        public void DirectGivesEndPoint()
        {
            var end = GeoCalculator.CalculateEndingGlobalCoordinates(FlindersPeak, new Angle(Azimuth), 54972.271);

            Assert.Equal(Buninyong.Latitude.Degrees, end.Latitude.Degrees, 6);
            Assert.Equal(Buninyong.Longitude.Degrees, end.Longitude.Degrees, 6);
        }
    }
}
