using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using BoreasServer;
using webBoreas;
using Xunit;

namespace webBoreas.Tests
{
    /// <summary>
    /// The server stand-in on a free loopback port, answering from a data folder written here
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public readonly string DataDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        public readonly WebClient Client;
        private readonly Server server;

        public ServerFixture()
        {
            // The test expects this forecast's DDate a day before FDate, which fits FDate less its
            // 24-hour Shift.
            File.WriteAllText(Path.Combine(DataDir, "frc.json"), "[{\"ID\": 7, \"FDate\": \"2026-03-02T00:00:00\", \"Shift\": 24}]");
            File.WriteAllText(Path.Combine(DataDir, "zones.json"),
                "[{\"ID\": 1, \"Name\": \"Ice\", \"lonLeftUp\": 20, \"latLeftUp\": 82, \"dx\": 5, \"dy\": 2, \"cols\": 2, \"rows\": 3}," +
                " {\"ID\": 2, \"Name\": \"Chukchi\", \"lonLeftUp\": 170, \"latLeftUp\": 70, \"dx\": 2, \"dy\": 1, \"cols\": 10, \"rows\": 2}]");
            // The server names this file from DataType 1 and ID_Frc 7. The empty middle line is a
            // row without data, and each 9 lies past the 2 columns of the test zone.
            File.WriteAllText(Path.Combine(DataDir, "1-7.txt"), "1 2 9\n\n3 4 9\n");
            // Depth header: origin 20°E 82°N, 1° cells, 2 columns and 2 rows, then one line of
            // depths per row.
            File.WriteAllText(Path.Combine(DataDir, "depth.txt"), "20 82 1 1 2 2\n150 120\n30 5.5\n");
            Directory.CreateDirectory(Path.Combine(DataDir, "files", "SatImages"));
            File.WriteAllBytes(Path.Combine(DataDir, "files", "SatImages", "snapshot.tif"), new byte[] { 73, 73, 42, 0 });

            // Binding port 0 lets the system pick a free port, which is read and then released for
            // the server.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var address = $"http://localhost:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            server = new Server(address, DataDir);
            server.Start();
            Client = new WebClient(address);
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    public class WebClientTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture fixture;
        /// <summary>
        /// Matches the first zone of zones.json; its 2 columns make the server keep only the first
        /// two values of each line.
        /// </summary>
        private readonly GridZoneInfo zone = new GridZoneInfo(20, 82, 5, 2, 2, 3);

        public WebClientTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task DataGivesTheZonesRowsWithNullForARowWithoutData()
        {
            var rows = await fixture.Client.GetDataAsync(new DataTaskParams(1, 7, 0, DateTime.Today, zone));

            Assert.Equal(new byte[] { 1, 2 }, rows[0]);
            Assert.Null(rows[1]);
            Assert.Equal(new byte[] { 3, 4 }, rows[2]);
        }

        [Fact]
        public async Task NoSuchDataGivesNull()
        {
            // Data type 2 has no file, so the server answers 404 and the client must give null.
            Assert.Null(await fixture.Client.GetDataAsync(new DataTaskParams(2, 7, 0, DateTime.Today, zone)));
        }

        [Fact]
        public async Task FileIsSavedUnderItsNameInTheFolder()
        {
            var dir = Path.Combine(fixture.DataDir, "downloads");

            // The name is passed with backslashes on every platform, and the file must land in the
            // folder under its last part only.
            await fixture.Client.GetFileAsync(Path.Combine("SatImages", "snapshot.tif").Replace('/', '\\'), dir);

            Assert.Equal(new byte[] { 73, 73, 42, 0 }, File.ReadAllBytes(Path.Combine(dir, "snapshot.tif")));
        }

        [Fact]
        public async Task MissingFileThrowsAndLeavesNoFile()
        {
            var dir = Path.Combine(fixture.DataDir, "missing");

            // A 404 for the file must surface as HttpRequestException and must not leave a file
            // behind.
            await Assert.ThrowsAsync<HttpRequestException>(() => fixture.Client.GetFileAsync("SatImages/none.tif", dir));
            Assert.False(File.Exists(Path.Combine(dir, "none.tif")));
        }

        [Fact]
        public async Task DepthIsTheNearestCellAndNegativeOffTheGrid()
        {
            // Lat 80.9, lon 21.2 falls in row 1, column 1 of depth.txt, the 5.5 cell; lat 60 lies
            // south of the grid, where the server gives −1.
            Assert.Equal(5.5f, await fixture.Client.GetDepthAsync(80.9f, 21.2f));
            Assert.True(await fixture.Client.GetDepthAsync(60, 21) < 0);
        }

        [Fact]
        public async Task ForecastsComeWithTheirDataDate()
        {
            var frc = (await fixture.Client.GetFrcInfoAsync()).Single();

            Assert.Equal(7, frc.ID);
            Assert.Equal(new DateTime(2026, 3, 1), frc.DDate);
        }

        [Fact]
        public async Task ZonesAreBuiltThroughTheirConstructor()
        {
            var zones = await fixture.Client.GetZonesAsync();

            Assert.Equal("Ice", zones[0].Name);
            Assert.True(zones[0].SingleZone);
            // Lat1 = 82 − (3 − 1) · 2 = 78, the latitude of the last row.
            Assert.Equal(78, zones[0].Lat1);
            // 170 + 10 · 2 = 190 passes 180, so the second zone splits in two.
            Assert.Equal(2, zones[1].SubZones.Length);
        }

        [Fact]
        public async Task RouteRunsThroughTheRequestAndResamplesIntoTheMovieTable()
        {
            var request = new RouteSourceDataInfo { RoutePoints = new[] { new[] { 30f, 70f }, new[] { 30f, 71f }, new[] { 35f, 72f } } };

            var rr = await fixture.Client.GetRouteAsync(request);
            var points = new Track(rr).CalcEqualPeriodPoints(1);

            Assert.Equal(request.RoutePoints, rr.features.Select(f => f.geometry.coordinates));
            // The server measures each leg in geodesic metres over 1852, and one degree of
            // latitude along 30°E is about 60 miles.
            Assert.Equal(60, rr.features[1].properties.Distance, 0);
            Assert.Equal(rr.features.Sum(f => f.properties.Period), (points.Last().Date - rr.Departure).TotalHours, 3);
            Assert.Equal(72, points.Last().Lat, 4);
            Assert.Equal(35, points.Last().Lon, 4);
        }

        [Fact]
        public async Task TaskStateShowsTheRequestPoints()
        {
            var request = new RouteSourceDataInfo { RoutePoints = new[] { new[] { 30f, 70f }, new[] { 35f, 72f } } };

            var state = await fixture.Client.GetTaskStateAsync(request);

            // Front carries each request point with a third value 0 as its category, while Sausage
            // echoes the points unchanged.
            Assert.Equal(new[] { 35f, 72f, 0f }, state.Front[1]);
            Assert.Equal(request.RoutePoints, state.Sausage);
        }
    }
}
