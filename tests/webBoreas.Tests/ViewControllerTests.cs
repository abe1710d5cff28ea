/*
 * Checks the projection helpers. A point must round-trip between WGS84 degrees and a polar
 * azimuthal equidistant projection. GdalWarp must either write a reprojected GeoTIFF or return
 * false. The result is read back by running gdalinfo, which must be on the path.
 */
using System.Diagnostics;
using System.IO;
using DotSpatial.Projections;
using webBoreas;
using Xunit;

namespace webBoreas.Tests
{
    public class ViewControllerTests
    {
        /// <summary>
        /// Azimuthal equidistant centered on the North Pole, keeping true distance from the pole
        /// along each meridian.
        /// </summary>
        private const string NorthPole = "+proj=aeqd +lat_0=90 +lon_0=0 +x_0=0 +y_0=0 +datum=WGS84 +units=m +no_defs";

        [Fact]
        public void TransformGoesToThePolarProjectionAndBack()
        {
            double x = 10, y = 80;

            ViewController.Transform(ref x, ref y, ProjectionInfo.FromEpsgCode(4326), ProjectionInfo.FromProj4String(NorthPole));
            // 80°N lies about 1,116.8 km of meridian from the pole, d; at 10°E that gives x = d ·
            // sin 10° and y = −d · cos 10°.
            Assert.Equal(193934.775, x, 3);
            Assert.Equal(-1099858.763, y, 3);

            ViewController.Transform(ref x, ref y, ProjectionInfo.FromProj4String(NorthPole), ProjectionInfo.FromEpsgCode(4326));
            Assert.Equal(10, x, 9);
            Assert.Equal(80, y, 9);
        }

        [Fact]
        public void GdalWarpWritesTheGridInAnotherProjection()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var input = Path.Combine(dir, "grid.asc");
            // An ESRI ASCII grid of 3 × 2 cells, 2° each, with its lower-left corner at 20°E 76°N.
            File.WriteAllText(input, "ncols 3\nnrows 2\nxllcorner 20\nyllcorner 76\ncellsize 2\n1 2 3\n4 5 6\n");
            var output = Path.Combine(dir, "warped.tif");

            Assert.True(ViewController.GdalWarp(input, output, new[] { "-s_srs", "EPSG:4326", "-t_srs", NorthPole, "-of", "GTiff" }, null));

            var info = Process.Start(new ProcessStartInfo("gdalinfo", output) { RedirectStandardOutput = true, UseShellExecute = false });
            var text = info.StandardOutput.ReadToEnd();
            info.WaitForExit();
            Assert.Contains("Driver: GTiff", text);
            Assert.Contains("Azimuthal Equidistant", text);
        }

        [Fact]
        public void GdalWarpToAnUnknownProjectionFails()
        {
            var input = Path.GetTempFileName();
            File.WriteAllText(input, "ncols 1\nnrows 1\nxllcorner 20\nyllcorner 76\ncellsize 2\n1\n");

            Assert.False(ViewController.GdalWarp(input, input + ".tif", new[] { "-t_srs", "EPSG:999999" }, null));
        }
    }
}
