// Stand-in for the Boreas ice-navigation server, which these machines don't have: it answers webBoreas's
// WebClient from a data folder (stubs/data), as shared/design.md's protocol says. Data, files, depth, forecasts
// and zones are read from the folder; route calculation is the server's own engine, so the route just runs
// through the request points at a fixed speed and the task state shows the request points.
// Start: mono BoreasServer.exe <address, e.g. http://localhost:8080/> <data folder>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using webBoreas;

namespace BoreasServer
{
    public class Server
    {
        /// <summary>
        /// Скорость маршрута, уз.
        /// </summary>
        private const float Speed = 10;

        private readonly HttpListener listener = new HttpListener();
        private readonly string dataDir;

        public Server(string address, string dataDir)
        {
            listener.Prefixes.Add(address);
            this.dataDir = dataDir;
        }

        public static void Main(string[] args)
        {
            new Server(args[0], args[1]).Start();
            Console.WriteLine($"Boreas server stand-in on {args[0]}, data from {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            listener.Close();
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
            byte[] answer = null;
            if (path == "data")
                answer = Json(Grid(JsonConvert.DeserializeObject<DataTaskParams>(body)));
            else if (path == "depth")
                answer = Json(Depth(Number(request.QueryString["lat"]), Number(request.QueryString["lon"])));
            else if (path == "frc" || path == "zones")
                answer = File.ReadAllBytes(Path.Combine(dataDir, path + ".json"));
            else if (path == "route")
                answer = Json(Route(JsonConvert.DeserializeObject<RouteSourceDataInfo>(body)));
            else if (path == "state")
                answer = Json(State(JsonConvert.DeserializeObject<RouteSourceDataInfo>(body)));
            else if (path.StartsWith("files/") && File.Exists(Path.Combine(dataDir, path)))
                answer = File.ReadAllBytes(Path.Combine(dataDir, path));

            var response = context.Response;
            response.StatusCode = answer == null ? 404 : 200;
            if (answer != null)
                response.OutputStream.Write(answer, 0, answer.Length);
            response.Close();
        }

        private static double Number(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        private static byte[] Json(object value)
        {
            return value == null ? null : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Rows x Cols of the grid file of the request: one row a line, an empty line for a row without data
        /// </summary>
        private byte[][] Grid(DataTaskParams pars)
        {
            var name = pars.DataType == 3 ? $"3-{pars.ID_Vessel}-{pars.ID_Frc}" : pars.DataType == 7 ? "7" : $"{pars.DataType}-{pars.ID_Frc}";
            var file = Path.Combine(dataDir, name + ".txt");
            if (!File.Exists(file))
                return null;
            var lines = File.ReadAllLines(file);
            var rows = new byte[pars.Zone.Rows][];
            for (int i = 0; i < rows.Length; i++)
                rows[i] = lines[i].Length == 0 ? null : lines[i].Split(' ').Take(pars.Zone.Cols).Select(byte.Parse).ToArray();
            return rows;
        }

        /// <summary>
        /// Nearest cell of depth.txt (first line: lon0 lat0 dx dy cols rows); -1 off the grid
        /// </summary>
        private float Depth(double lat, double lon)
        {
            var lines = File.ReadAllLines(Path.Combine(dataDir, "depth.txt"));
            var h = lines[0].Split(' ').Select(Number).ToArray();
            var grid = new GridZoneInfo(h[0], h[1], h[2], h[3], (int)h[4], (int)h[5]);
            long square = grid.GetSquareNumberByCoords(lat, lon);
            if (square < 0)
                return -1;
            grid.GetPositionBySquareNumber(square, out int row, out int col);
            return (float)Number(lines[row + 1].Split(' ')[col]);
        }

        private static Geojson.RouteResult Route(RouteSourceDataInfo r)
        {
            var rr = new Geojson.RouteResult { Departure = DateTime.Now, features = new List<Geojson.Feature>() };
            for (int i = 0; i < r.RoutePoints.Length; i++)
            {
                float[] p = r.RoutePoints[i], prev = r.RoutePoints[Math.Max(i - 1, 0)];
                double distance = Track.GeodesicDistance(prev[1], prev[0], p[1], p[0]) / 1852;
                rr.features.Add(new Geojson.Feature
                {
                    geometry = new Geojson.Geometry { coordinates = p },
                    properties = new Geojson.Properties2 { Velocity = Speed, Distance = (float)distance, Period = distance / Speed, Status = -1 }
                });
            }
            return rr;
        }

        private static TaskStateClient State(RouteSourceDataInfo r)
        {
            var categorized = r.RoutePoints.Select(p => new[] { p[0], p[1], 0 }).ToArray();
            return new TaskStateClient { Front = categorized, Sausage = r.RoutePoints, RudeRoute = categorized, Rpi = r.RoutePoints };
        }
    }
}
