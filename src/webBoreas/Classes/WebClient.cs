/*
 * Calls the route server over HTTP through one HttpClient rooted at the configured URL, sending
 * JSON bodies and reading JSON replies with Newtonsoft. POST goes to data, route and state, and
 * GET goes to files, depth, frc and zones. Failures surface differently: GetDataAsync gives null
 * and GetDepthAsync gives -1 on a non-success status, while the route and state calls throw
 * through Read. The calls made with GetStringAsync or GetByteArrayAsync throw HttpRequestException
 * on a non-success status.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace webBoreas
{
    /// <summary>
    /// Клиент сервера Boreas
    /// </summary>
    public class WebClient
    {
        private readonly HttpClient client;

        public WebClient(string serverUrl)
        {
            client = new HttpClient { BaseAddress = new Uri(serverUrl) };
        }

        /// <summary>
        /// Строки сетки данных (null - строка без данных); null, если данных нет
        /// </summary>
        public async Task<byte[][]> GetDataAsync(DataTaskParams pars)
        {
            // The request body is pars serialized to JSON by Post.
            var response = await Post("data", pars);
            if (!response.IsSuccessStatusCode) return null;
            return JsonConvert.DeserializeObject<byte[][]>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Загружает файл сервера path в каталог dir
        /// </summary>
        public async Task GetFileAsync(string path, string dir)
        {
            // Backslashes become slashes so Windows-style server paths form a URL: "maps\ice.tif"
            // is fetched as "files/maps/ice.tif" and saved as ice.tif in dir, replacing any file
            // of that name.
            var url = path.Replace('\\', '/');
            var bytes = await client.GetByteArrayAsync("files/" + url);
            // Does nothing if dir already exists.
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(url)), bytes);
        }

        /// <summary>
        /// Глубина, м; отрицательная - вне сетки глубин
        /// </summary>
        public async Task<float> GetDepthAsync(float lat, float lon)
        {
            // The invariant culture keeps a dot as decimal separator, so 70.5 is sent as "70.5"
            // whatever the user's locale.
            var response = await client.GetAsync(string.Format(CultureInfo.InvariantCulture, "depth?lat={0}&lon={1}", lat, lon));
            if (!response.IsSuccessStatusCode) return -1;
            return JsonConvert.DeserializeObject<float>(await response.Content.ReadAsStringAsync());
        }

        public async Task<FrcInfo[]> GetFrcInfoAsync()
        {
            return JsonConvert.DeserializeObject<FrcInfo[]>(await client.GetStringAsync("frc"));
        }

        public async Task<GridZoneInfo[]> GetZonesAsync()
        {
            return JsonConvert.DeserializeObject<GridZoneInfo[]>(await client.GetStringAsync("zones"));
        }

        public async Task<Geojson.RouteResult> GetRouteAsync(RouteSourceDataInfo r)
        {
            return await Read<Geojson.RouteResult>(await Post("route", r));
        }

        public async Task<TaskStateClient> GetTaskStateAsync(RouteSourceDataInfo r)
        {
            return await Read<TaskStateClient>(await Post("state", r));
        }

        /// <summary>
        /// Shared by the data, route and state calls; the body goes out as UTF-8 JSON with the
        /// application/json content type.
        /// </summary>
        private Task<HttpResponseMessage> Post(string uri, object body)
        {
            return client.PostAsync(uri, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        }

        private static async Task<T> Read<T>(HttpResponseMessage response)
        {
            // Throws HttpRequestException for a non-success status before the body is read.
            response.EnsureSuccessStatusCode();
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }
}
