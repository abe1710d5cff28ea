/*
 * Builds the main window, with a toolbar at the top, a read-only result table on the right and a
 * map in the North Pole azimuthal equidistant projection filling the rest. Map clicks and toolbar
 * buttons hand the work to ViewController, passing it the shared WebClient. State shared between
 * handlers: requestPoints grows with each left click and is sent by Route. frc and iceZone are set
 * by the Loaded handler from the server and read by the raster, satellite and vector handlers.
 * Route fills the table, and selecting a row steps the controller's playback to that point.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using DotSpatial.Controls;
using DotSpatial.Projections;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace webBoreas
{
    /// <summary>
    /// Главное окно: карта, данные сервера, заявка и результат маршрута
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Азимутальная равнопромежуточная проекция Северного полюса (EPSG:102016)
        /// </summary>
        private const string NorthPoleProjection = "+proj=aeqd +lat_0=90 +lon_0=0 +x_0=0 +y_0=0 +datum=WGS84 +units=m +no_defs";

        private readonly Map map = new Map();
        /// <summary>
        /// Field initializers run before the constructor body, so the ServerUrl app setting is read
        /// when the window is created.
        /// </summary>
        private readonly WebClient webClient = new WebClient(ConfigurationManager.AppSettings["ServerUrl"]);
        private readonly ViewController controller;
        private readonly DataGrid table = new DataGrid { IsReadOnly = true };
        private readonly List<LatLon> requestPoints = new List<LatLon>();
        private FrcInfo frc;
        private GridZoneInfo iceZone;

        public MainWindow()
        {
            Title = "webBoreas";
            // +lat_0=90 and +units=m put the North Pole at the origin, with map units in metres.
            map.Projection = ProjectionInfo.FromProj4String(NorthPoleProjection);
            controller = new ViewController(map);
            controller.ShowBackground();
            controller.CreateDepthLayer();
            // Runs after the layers are created, so the initial view fits what they hold.
            map.ZoomToMaxExtent();
            map.MouseUp += (s, e) =>
            {
                // Points are kept in click order, which becomes the order of RoutePoints in the
                // request.
                if (e.Button == MouseButtons.Left)
                    requestPoints.Add(controller.AddRequestPoint(e.Location));
                else if (e.Button == MouseButtons.Right)
                    controller.ShowDepth(webClient, e.Location, false);
            };

            var tools = new WrapPanel();
            var dataTypes = new ComboBox { ItemsSource = new[] { 1, 2, 3, 4, 7, 8, 10 }, ToolTip = "Data type" };
            // SelectedItem is a boxed int from ItemsSource and is cast back to the data type that
            // DataTaskParams takes first.
            dataTypes.SelectionChanged += (s, e) =>
                controller.ShowRaster(webClient, new DataTaskParams((int)dataTypes.SelectedItem, frc.ID, 0, frc.FDate, iceZone));
            tools.Children.Add(dataTypes);
            AddButton(tools, "Satellite", () => controller.ShowSpaceImage(webClient, new DataTaskParams(0, frc.ID, 0, frc.FDate, null)));
            string[] groups = { "Wind", "Wave", "Compacting" };
            for (int i = 0; i < groups.Length; i++)
            {
                // A copy per round: every lambda would otherwise capture the one loop variable i
                // and see 3 once the loop ends.
                int group = i;
                var toggle = new CheckBox { Content = groups[group] };
                toggle.Checked += (s, e) => controller.ShowEnvironmentVectorLayer(webClient, frc, controller.GetScale(), group);
                toggle.Unchecked += (s, e) => controller.ClearEnvironmentVectorLayer(group);
                tools.Children.Add(toggle);
            }
            AddButton(tools, "Route", Route);
            AddButton(tools, "Play", () => controller.MoviePlay(table));
            AddButton(tools, "Pause", controller.MoviePause);
            AddButton(tools, "Slower", () => controller.MovieChangeDelay(200));
            AddButton(tools, "Faster", () => controller.MovieChangeDelay(-200));
            AddButton(tools, "Clear", Clear);
            table.SelectionChanged += (s, e) =>
            {
                // The type test skips a null selection, as when Clear sets ItemsSource to null.
                if (table.SelectedItem is RespTabInfo row)
                    controller.MovieStep(row);
            };

            var dock = new DockPanel();
            DockPanel.SetDock(tools, Dock.Top);
            dock.Children.Add(tools);
            DockPanel.SetDock(table, Dock.Right);
            dock.Children.Add(table);
            // Added last so the DockPanel's default LastChildFill gives the map all the remaining
            // space.
            dock.Children.Add(new WindowsFormsHost { Child = map });
            Content = dock;
            Loaded += async (s, e) =>
            {
                // Only the first forecast and first zone are used; the other zones are copied into
                // controller.Zones, so the server must return at least controller.Zones.Length + 1
                // zones or Array.Copy throws ArgumentException.
                frc = (await webClient.GetFrcInfoAsync())[0];
                var zones = await webClient.GetZonesAsync();
                iceZone = zones[0];
                Array.Copy(zones, 1, controller.Zones, 0, controller.Zones.Length);
            };
        }

        private static void AddButton(Panel panel, string text, Action action)
        {
            var button = new Button { Content = text };
            // Ignores the click arguments, so actions need no sender or event data.
            button.Click += (s, e) => action();
            panel.Children.Add(button);
        }

        /// <summary>
        /// async void: an exception from either server call goes to the dispatcher, not to the
        /// Route button's caller.
        /// </summary>
        private async void Route()
        {
            // Each point is sent as [lon, lat], longitude first, as in the GeoJSON reply's
            // coordinates.
            var request = new RouteSourceDataInfo { RoutePoints = requestPoints.Select(p => new[] { p.Lon, p.Lat }).ToArray() };
            controller.ShowFront(await webClient.GetTaskStateAsync(request));
            var rr = await webClient.GetRouteAsync(request);
            // The old route is cleared only after the new reply arrives, so a failed call leaves
            // it on the map.
            controller.ClearRR();
            controller.ShowRequest(request);
            controller.ShowResponse(rr);
            // The table lists the track's points from CalcEqualPeriodPoints(1), reduced to
            // latitude and longitude.
            table.ItemsSource = new Track(rr).CalcEqualPeriodPoints(1).Select(p => new RespTabInfo { Lat = p.Lat, Lon = p.Lon }).ToList();
        }

        private void Clear()
        {
            controller.ClearRR();
            controller.ClearFront();
            controller.ClearDepth(true);
            // The depth layer is built again after ClearDepth(true), as the constructor builds it,
            // so right-click depth still has a layer.
            controller.CreateDepthLayer();
            controller.RemoveImageLayer();
            requestPoints.Clear();
            table.ItemsSource = null;
        }
    }
}
