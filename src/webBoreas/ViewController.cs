/*
 * Fetches gridded ice and weather data, turns it into colored rasters and vector symbols, and
 * shows them on a DotSpatial map together with route requests, route results, front data and depth
 * points. Raster data comes from the WebClient as rows of bytes. ShowRaster builds a GeoTIFF from
 * those rows, reprojects it with an external gdalwarp process and keeps it in a disk cache that
 * later calls read instead of the network. ShowBackground creates the shapefile background and
 * every vector layer that the other Show, Clear and Movie methods write into, so it must run
 * before them. CreateDepthLayer must likewise run before ShowDepth. Points arrive in WGS84
 * longitude/latitude and are reprojected into the map projection before drawing.
 */
using DotSpatial.Controls;
using DotSpatial.Data;
using DotSpatial.Data.Rasters.GdalExtension;
using DotSpatial.Projections;
using DotSpatial.Serialization;
using DotSpatial.Symbology;
using DotSpatial.Topology;
using Geojson;
using OSGeo.GDAL;
using OSGeo.OSR;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using SWM = System.Windows.Media;
using Point = System.Drawing.Point;

namespace webBoreas
{
  public class ViewController
  {
    /// <summary>
    /// Raster color schemes. ShowRaster picks one with Schemes[DataType - 1]. The constructor fills
    /// slots 0, 1, 2, 3, 6, 7 and 9, so slots 4, 5 and 8 stay null.
    /// </summary>
    public readonly ColorScheme[] Schemes;
    private Map _map;

    /// <summary>
    /// One RGB row per concentration class. The constructor turns the six rows into the six value
    /// ranges of Schemes[0].
    /// </summary>
    internal static readonly int[,] ConcentrationColors = { { 0, 100, 255 },
      { 150, 200, 255 }, { 140, 255, 160 }, { 255, 255, 0  }, { 255, 125, 7  }, { 255, 0, 0 } };

    /// <summary>
    /// Fifteen RGB rows. The constructor maps row i to raster value i + 1 in Schemes[1], so value 1
    /// gets the first row and value 15 the last.
    /// </summary>
    internal static readonly int[,] ThicknessColors = { { 0, 0, 0 }, { 150, 200, 255 }, { 240, 210, 250 }, { 255, 100, 255 },
    { 255, 40, 255 }, { 255, 255, 0 }, { 155, 210, 0   }, { 215, 250, 130  },
    { 215, 250, 130  }, { 0, 200, 20 }, { 0, 120, 0 }, { 180, 100, 50 },
    { 255, 120, 10 }, { 200, 0, 0 }, { 0, 0, 0 }};

    /// <summary>
    /// Used twice: as Schemes[3] keyed by values 0 to 6, and as the seven polygon categories of
    /// CompLineLayer, which GetScheme indexes by speed.
    /// </summary>
    internal static readonly Color[] CompactingColors = { Color.White, Color.Cornsilk, Color.Gold,
      Color.Yellow, Color.Orange, Color.OrangeRed, Color.Red };

    /// <summary>
    /// ARGB hex strings. The constructor parses them with the WPF ColorConverter into Schemes[6]
    /// for values 0 to 9.
    /// </summary>
    internal static readonly string[] DepthColors = {"#FFECEFF1", "#FFCFD8DC", "#FFB0BEC5", "#FF90A4AE",
      "#FF78909C", "#FF607D8B", "#FF546E7A", "#FF455A64", "#FF37474F", "#FF263238"};

    /// <summary>
    /// Static, yet assigned again by every constructor call. Request, response and front points are
    /// entered in this system and then reprojected to the map projection.
    /// </summary>
    public static ProjectionInfo EPSG4326;

    /// <summary>
    /// All of these paths are built from AppPath in the constructor. The Temp folder behind
    /// webRasterPath is not created here.
    /// </summary>
    private readonly string GdalWarpWorkingDirectory;
    private readonly string ImagesDirectory;
    private readonly string GdalWarpPath;
    private readonly string webRasterPath;
    private readonly string webWarpedRasterPath;
    private readonly string AppPath;

    /// <summary>
    /// Holds the warped .tif rasters named by CacheFileName and the .dat byte buffers of the wind,
    /// wave and compacting layers. A file found here is used in place of a download.
    /// </summary>
    private readonly string RastersCachePath;

    /// <summary>
    /// Categories are kept in the order origin (0), target (1), intermediate (2).
    /// CategorizeRequestLayer and AddRequestPoint index them by these numbers.
    /// </summary>
    internal MapPointLayer RequestLayer;
    private MapLineLayer FrontSausageLayer;
    private MapLineLayer FrontRpiLayer;
    private MapPointLayer FrontLayer;
    private MapPointLayer DepthPointLayer;
    private MapLabelLayer DepthLabelLayer;

    private MapPolygonLayer WaveLineLayer;
    private MapPolygonLayer CompLineLayer;
    private MapPolygonLayer WindLineLayer;

    public Shapefile coastlineSF;
    private MapLineLayer ResponseLayer;

    /// <summary>
    /// Holds at most one point, the boat symbol moved by MovieStep, in map projection coordinates.
    /// </summary>
    private FeatureSet SymbolFeature;
    /// <summary>
    /// Sleep time between movie steps, in milliseconds. It is reset to 1000 in ShowBackground and
    /// kept at zero or above by MovieChangeDelay.
    /// </summary>
    private int DelayValue;
    private bool CancelFlag;
    private MapPointLayer SymbolLayer;

    /// <summary>
    /// One grid description per vector group (0 wind, 1 wave, 2 compacting).
    /// ShowEnvironmentVectorLayer reads Zones[group] as it is, so it must be filled before that
    /// call.
    /// </summary>
    public GridZoneInfo[] Zones = new GridZoneInfo[3];
    public int[] CurrentFRCID;

    /// <summary>
    /// Depth points saved as (x, y, label) in map projection coordinates. ShowDepth replays them
    /// after it rebuilds the depth layer. An empty label marks a point that has no depth value.
    /// </summary>
    private List<Tuple<double, double, string>> Depths = new List<Tuple<double, double, string>>();

    /// <summary>
    /// The cached GeoTIFF behind the raster layer on screen. It is closed and disposed before a new
    /// raster or a satellite image replaces it.
    /// </summary>
    private GdalRaster<float> currRaster;

    public ViewController(Map map)
    {
      _map = map;

      // Ten slots, so DataType values 1 to 10 map to an index inside the array.
      Schemes = new ColorScheme[10];

      var IceColors = new Color[ConcentrationColors.GetLength(0)];

      for(int i = 0; i < ConcentrationColors.GetLength(0); i++)
      {
        IceColors[i] = Color.FromArgb(ConcentrationColors[i, 0], ConcentrationColors[i, 1], ConcentrationColors[i, 2]);
      }

      Schemes[0] = new ColorScheme();
      Schemes[0].Categories.Clear();
      // Each range is given as minimum and maximum. A cell value of 50 falls in the 41 to 71 range
      // and is drawn in IceColors[3].
      Schemes[0].Categories.Add(new ColorCategory(0, 2, IceColors[0], IceColors[0]));
      Schemes[0].Categories.Add(new ColorCategory(2, 11, IceColors[1], IceColors[1]));
      Schemes[0].Categories.Add(new ColorCategory(11, 41, IceColors[2], IceColors[2]));
      Schemes[0].Categories.Add(new ColorCategory(41, 71, IceColors[3], IceColors[3]));
      Schemes[0].Categories.Add(new ColorCategory(71, 91, IceColors[4], IceColors[4]));
      Schemes[0].Categories.Add(new ColorCategory(91, 102, IceColors[5], IceColors[5]));

      Schemes[1] = new ColorScheme();
      Schemes[1].Categories.Clear();

      for (int i = 0; i < ThicknessColors.GetLength(0); i++)
      {
        Color tmpColor = Color.FromArgb(ThicknessColors[i, 0], ThicknessColors[i, 1], ThicknessColors[i, 2]);
        // One category per table row, keyed by the value i + 1. Row 0 therefore colors cells of
        // value 1.
        Schemes[1].Categories.Add(new ColorCategory(i + 1, tmpColor));
      }

      Schemes[2] = new ColorScheme();
      Schemes[2].Categories.Clear();
      // Hill-shade ramp spread over the values 0 to 100.
      Schemes[2].ApplyScheme(ColorSchemeType.HillShade, 0, 100);

      Schemes[3] = new ColorScheme();
      Schemes[3].Categories.Clear();
      for (int i = 0; i < CompactingColors.Length; i++)
      {
        Schemes[3].AddCategory(new ColorCategory(i, CompactingColors[i]));
      }

      Schemes[6] = new ColorScheme();
      Schemes[6].Categories.Clear();
      for (int i = 0; i < DepthColors.Length; i++)
      {
        // The parsed color carries alpha, so the four channels are copied one by one into a
        // System.Drawing color.
        SWM.Color c = (SWM.Color)SWM.ColorConverter.ConvertFromString(DepthColors[i]);
        Color color = Color.FromArgb(c.A, c.R, c.G, c.B);
        Schemes[6].Categories.Add(new ColorCategory(i, color));
      }

      Schemes[7] = new ColorScheme();
      Schemes[7].Categories.Clear();
      Schemes[7].Categories.Add(new ColorCategory(1, Color.AliceBlue));
      Schemes[7].Categories.Add(new ColorCategory(2, Color.LightCyan));
      Schemes[7].Categories.Add(new ColorCategory(3, Color.LightBlue));
      Schemes[7].Categories.Add(new ColorCategory(4, Color.Blue));
      Schemes[7].Categories.Add(new ColorCategory(5, Color.DarkBlue));
      Schemes[7].Categories.Add(new ColorCategory(6, Color.Violet));
      Schemes[7].Categories.Add(new ColorCategory(7, Color.Red));
      Schemes[7].Categories.Add(new ColorCategory(8, Color.DarkRed));

      Schemes[9] = new ColorScheme();
      Schemes[9].Categories.Clear();
      // The range is passed with 51 first and 1 second.
      Schemes[9].ApplyScheme(ColorSchemeType.PinkToGreen, 51, 1);

      EPSG4326 = ProjectionInfo.FromEpsgCode(4326);

      // Folder of the running assembly. It is taken from CodeBase through a Uri, so LocalPath
      // yields a normal file path.
      AppPath = (Path.GetDirectoryName(new Uri(Assembly.GetAssembly(typeof(ViewController)).CodeBase).LocalPath));

      GdalWarpWorkingDirectory = Path.Combine(AppPath, "GDALWarping");
      GdalWarpPath = Path.Combine(GdalWarpWorkingDirectory, "gdalwarp.exe");
      ImagesDirectory = Path.Combine(AppPath, "SatImages");
      var tempDirectory = Path.Combine(AppPath, "Temp");
      webRasterPath = Path.Combine(tempDirectory, "webraster.tif");
      webWarpedRasterPath = Path.Combine(tempDirectory, "webwarpedraster.tif");

      RastersCachePath = Path.Combine(AppPath, "Cache");
      // Created on first run so that File.Exists checks and writes into the cache folder succeed.
      if (!Directory.Exists(RastersCachePath)) Directory.CreateDirectory(RastersCachePath);
      
      CurrentFRCID = new int[3];
    }

    /// <summary>
    /// Reprojects one point in place. ReprojectPoints works on flat x,y arrays, so the point is
    /// wrapped in a two-element array with a one-element z array, and only the point at offset 0
    /// with count 1 is converted.
    /// </summary>
    public static void Transform(ref double x, ref double y, ProjectionInfo from, ProjectionInfo to)
    {
      double[] xy = new double[2] { x, y };
      double[] z = new double[1] { 1 };
      Reproject.ReprojectPoints(xy, z, from, to, 0, 1);
      x = xy[0]; y = xy[1];
    }


    /// <summary>
    /// Builds an in-memory float raster in WGS84 from a byte grid. buffer[i] becomes raster row i,
    /// with row 0 at the top (northern edge). Each non-null row must hold at least zone.Cols bytes,
    /// and buffer must hold at least zone.Rows rows.
    /// </summary>
    private Raster<float> CreateRasterFromBuffer(byte[][] buffer, GridZoneInfo zone)
    {
      Raster<float> ret = new Raster<float>(zone.Rows, zone.Cols);
      ret.CellHeight = zone.Dy;
      ret.CellWidth = zone.Dx; ret.DataType = typeof(float);
      // Zero is NoData, so zero bytes and whole null rows render in the NoDataColor that
      // ShowRaster sets.
      ret.NoDataValue = 0;
      // Lon0 is treated as the western edge and Lat0 as the northern edge of the grid. With Lat0 =
      // 80, Dy = 0.5 and Rows = 4, the lower-left center is 80 - 1.5 - 0.25 = 78.25, half a cell
      // above the southern edge at 78.
      ret.Xllcenter = zone.Lon0 + zone.Dx * 0.5;
      ret.Yllcenter = zone.Lat0 - (zone.Rows - 1) * zone.Dy - zone.Dy * 0.5;
      ret.Projection = EPSG4326;
      ret.Data = new float[ret.NumRows][];

      for (int i = 0; i < ret.NumRows; i++)
      {
        byte[] line = buffer[i];
        float[] dest = new float[ret.NumColumns];
        for (int j = 0; j < ret.NumColumns; j++)
        {
          // A missing row becomes a full row of zeros, that is, NoData.
          dest[j] = line == null ? 0 : line[j];
        }
        ret.Data[i] = dest;
      }
      // The value grid and statistics are built after Data is filled, so that they reflect the
      // copied cells.
      ret.Value = new ValueGrid<float>(ret);
      ret.GetStatistics();
      return ret;
    }

    /// <summary>
    /// Reprojects a file with the GDAL API alone. Both EPSG codes are expanded to WKT, a warped
    /// virtual dataset is made with nearest-neighbour sampling, and it is copied to a GeoTIFF. The
    /// method returns true whenever no exception escapes.
    /// </summary>
    private static bool ImageReproject(string inputfile, int inpepsg, string outputfile, int outepsg)
    {
      Dataset srcds = Gdal.Open(inputfile, OSGeo.GDAL.Access.GA_ReadOnly);
      SpatialReference src = new SpatialReference(null);
      src.ImportFromEPSG(inpepsg);
      string wkt = null;
      src.ExportToWkt(out wkt);
      SpatialReference dst = new SpatialReference(null);
      dst.ImportFromEPSG(outepsg);
      string wkt2 = null;
      dst.ExportToWkt(out wkt2);
      // Nearest neighbour keeps class values such as category codes intact, where interpolation
      // would invent values between classes.
      Dataset vrtds = Gdal.AutoCreateWarpedVRT(srcds, wkt, wkt2, ResampleAlg.GRA_NearestNeighbour, 0);
      Driver outdrv = Gdal.GetDriverByName("GTiff");
      outdrv.CreateCopy(outputfile, vrtds, 1, null, null, null);
      return true;
    }

    /// <summary>
    /// Runs gdalwarp through the GDAL bindings instead of a process. It returns false if the native
    /// call throws and true otherwise.
    /// </summary>
    public static bool GdalWarp(string inputFile, string outputFile, string[] options,
        Gdal.GDALProgressFuncDelegate callback)
    {
      using (var dataset = Gdal.Open(inputFile, OSGeo.GDAL.Access.GA_ReadOnly))
      {
        // The wrapper expects a pointer to an array of dataset handles. The array is pinned so
        // that the garbage collector cannot move it while native code reads it.
        GCHandle gch = GCHandle.Alloc(new IntPtr[] { OSGeo.GDAL.Dataset.getCPtr(dataset).Handle }, GCHandleType.Pinned);
        Dataset resultDataset = null;
        try
        {
          SWIGTYPE_p_p_GDALDatasetShadow gdalDataset = new SWIGTYPE_p_p_GDALDatasetShadow(gch.AddrOfPinnedObject(), false, null);
          resultDataset = Gdal.wrapper_GDALWarpDestName(outputFile, 1, gdalDataset, new GDALWarpAppOptions(options), callback, null);
        }
        catch (Exception)
        {
          return false;
        }
        finally
        {
          // Runs on both the success path and the early return false path, so the pin is always
          // released and the output dataset closed, which writes it to disk.
          gch.Free();
          resultDataset?.Dispose();
        }
      }
      return true;
    }

    /// <summary>
    /// Reprojects a WGS84 GeoTIFF to EPSG:102016 by starting the gdalwarp.exe shipped in the
    /// GDALWarping folder. It blocks until the process exits.
    /// </summary>
    private bool RasterWarping(string inputFileName, string outputFileName)
    {
      // The old output is deleted first, so the final File.Exists reports whether this run
      // produced the file.
      if ( File.Exists(outputFileName) )
        File.Delete(outputFileName);
      ProcessStartInfo InfoForGdalProgram = new ProcessStartInfo
      {
        //EPSG:4326 (WGS 1984)
        Arguments = "-overwrite -s_srs EPSG:4326 -t_srs EPSG:102016 -r near -novshiftgrid "
        + " -of GTiff "
        + "\"" + inputFileName + "\" \"" + outputFileName + "\"",
        WorkingDirectory = GdalWarpWorkingDirectory,
        FileName = GdalWarpPath,
        WindowStyle = ProcessWindowStyle.Hidden
      };
      Process process = new Process { StartInfo = InfoForGdalProgram };
      // WaitForExit blocks the caller, so ShowRaster reads the cache file only after gdalwarp has
      // finished.
      process.Start();
      process.WaitForExit();
      process.Close();
      return File.Exists(outputFileName);
    }

    /// <summary>
    /// Removes at most one image layer and one raster layer, the first of each found on the map.
    /// </summary>
    public void RemoveImageLayer()
    {
      var images = _map.GetImageLayers();
      if (images.Length > 0)
      {
        _map.Layers.Remove(images[0]);
      }

      var raster = _map.GetRasterLayers();
      if (raster.Length > 0)
      {
        _map.Layers.Remove(raster[0]);
      }
    }

    /// <summary>
    /// Cache name per data set. DataType 3 includes vessel and forecast, for example "3-12-57.tif".
    /// DataType 7 uses the type alone ("7.tif"). Any other type adds the forecast id, for example
    /// "1-57.tif".
    /// </summary>
    private string CacheFileName(DataTaskParams pars)
    {
      var vp = pars.DataType == 3 ? $"-{pars.ID_Vessel}-{pars.ID_Frc}" : pars.DataType == 7 ? string.Empty : $"-{pars.ID_Frc}";
      return Path.Combine(RastersCachePath, $"{pars.DataType}{vp}.tif");
    }

    /// <summary>
    /// Writes a jagged byte array as an Int32 row count, then for each row an Int32 length followed
    /// by the bytes, or -1 for a null row. Two rows {1,2} and null take 4 + 4 + 2 + 4 = 14 bytes.
    /// </summary>
    private void SerializeBuffer(byte[][] buffer, string fname)
    {
      System.IO.FileStream writerFileStream =
        new System.IO.FileStream(fname, System.IO.FileMode.Create);
      var writer = new BinaryWriter(writerFileStream);

      try
      {
        // The row count comes first so that DeserializeBuffer can size the outer array before
        // reading the rows.
        writer.Write(buffer.Length);
        for (int i = 0; i < buffer.Length; i++)
        {
          if (buffer[i] == null)
          {
            // -1 stands in for a null row, so null rows survive the round trip, unlike a
            // zero-length row.
            writer.Write(-1);
          }
          else
          {
            writer.Write(buffer[i].Length);
            writer.Write(buffer[i]);
          }
        }
        writer.Flush();
      }
      catch (IOException ex)
      {
        Console.WriteLine("Failed to serialize. Reason: " + ex.Message);
        throw;
      }
      finally
      {
        writerFileStream.Close();
      }
    }

    /// <summary>
    /// Reads the layout written by SerializeBuffer back into a jagged array. I/O errors are logged
    /// and rethrown, and the file stream is closed in every case.
    /// </summary>
    private static void DeserializeBuffer(out byte[][] buffer, string fname)
    {
      System.IO.FileStream readerFileStream =
             new System.IO.FileStream(fname, System.IO.FileMode.Open);
      try
      {
        var reader = new BinaryReader(readerFileStream);
        int count = reader.ReadInt32();
        buffer = new byte[count][];
        for (int i = 0; i < count; i++)
        {
          int length = reader.ReadInt32();
          // A negative length restores a null row. Any other value reads exactly that many bytes.
          buffer[i] = length < 0 ? null : reader.ReadBytes(length);
        }
      }
      catch (IOException ex)
      {
        Console.WriteLine("Failed to deserialize. Reason: " + ex.Message);
        throw;
      }
      finally
      {
        readerFileStream.Close();
      }
    }


    /// <summary>
    /// async void, so callers cannot await it and exceptions are not returned to them. Existing
    /// image and raster layers are removed first. A cached warped file is reused. Otherwise the
    /// data is downloaded, written as a WGS84 GeoTIFF, warped into the cache, and finally opened
    /// and shown.
    /// </summary>
    public async void ShowRaster(WebClient webClient, DataTaskParams pars )
    {
      if ( pars == null ) return;

      // Runs before any download, so a null download result leaves the map with no raster layer.
      RemoveImageLayer();
      var fname = CacheFileName(pars);
      // The cache key depends only on CacheFileName, so a file already present is reused even if
      // the zone in pars differs.
      if ( !File.Exists(fname) )
      {
        var buffer = await webClient.GetDataAsync(pars);
        if ( buffer == null ) return;
        var raster = CreateRasterFromBuffer( buffer, pars.Zone);
        // The unwarped raster goes to one shared temp path that each download overwrites. Only the
        // warped copy is kept in the cache.
        raster.SaveAs(webRasterPath);
        raster.Close();
        raster.Dispose();
        RasterWarping(webRasterPath, fname);
      }

      // The previous raster is closed only after its layer was removed, so the map no longer draws
      // from it.
      if ( currRaster != null )
      {
        currRaster.Close();
        currRaster.Dispose();
      }
      currRaster = (GdalRaster<float>)DotSpatial.Data.Raster.Open(fname);
      var newLayer = _map.Layers.Add(currRaster);
      // Index 0 is the same slot ShowSpaceImage inserts into.
      _map.Layers.Move(newLayer, 0);
      // DataType is one-based: type 1 takes Schemes[0].
      newLayer.Symbolizer.Scheme = Schemes[pars.DataType-1];
      newLayer.Symbolizer.NoDataColor = Color.White;
      newLayer.WriteBitmap();
    }

    /// <summary>
    /// Shows the satellite snapshot for pars.FDate in place of the raster. The image is downloaded
    /// into SatImages once per date and read from disk after that.
    /// </summary>
    public async void ShowSpaceImage(WebClient webClient, DataTaskParams pars)
    {
      if ( currRaster != null )
      {
        currRaster.Close();
        currRaster.Dispose();
        currRaster = null;
      }
      // These writes change the caller's DataTaskParams object.
      pars.Zone = null; pars.ID_Vessel = 0;
      RemoveImageLayer();
      var mip = new GdalImageProvider();
      var fdate = pars.FDate;
      // One file per calendar day. A date of 5 March gives snapshot-YYYY-03-05.tif with
      // zero-padded month and day.
      var fname = $"snapshot-{fdate.Year}-{fdate.Month:D2}-{fdate.Day:D2}.tif";
      var toFilepath = Path.Combine(ImagesDirectory, fname);
      if ( !File.Exists(toFilepath) )
      {
        // The server path is relative ("SatImages/<name>"), and the file lands in the local
        // ImagesDirectory, where the next line opens it.
        await webClient.GetFileAsync(Path.Combine("SatImages",fname), ImagesDirectory);
      }
      // The image layer is given the map projection instead of a projection read from the file.
      var mi = new MapImageLayer(mip.Open(toFilepath)) { Projection = _map.Projection };
      _map.Layers.Insert(0, mi);
    }

    /// <summary>
    /// Creates the background and every working layer. Layers are added in the order below, and the
    /// layer fields set here are what the other methods write into.
    /// </summary>
    internal void ShowBackground()
    {
      var wprh = Path.Combine(AppPath, @"Maps", "wprh.shp");
      var wprhSF = Shapefile.OpenFile(wprh);
      wprhSF.Reproject(_map.Projection);
      var waterLayer = _map.Layers.Add(wprhSF);
      waterLayer.Symbolizer = new PolygonSymbolizer(Color.FromArgb(50, Color.Blue), Color.DarkGray);

      var wcst = Path.Combine(AppPath, @"Maps", "wcst.shp");
      coastlineSF = Shapefile.OpenFile(wcst);
      coastlineSF.Reproject(_map.Projection);
      var coastlineLayer = _map.Layers.Add(coastlineSF);
      coastlineLayer.Symbolizer = new PolygonSymbolizer(Color.Ivory, Color.LightGray);

      var pl = new FeatureSet(FeatureType.Polygon);
      pl.Projection = _map.Projection;
      // Polygon layers for wind, compacting and wave symbols start empty, in map projection.
      // ScaleMode.Geographic sizes their symbols in map units.
      WindLineLayer = (MapPolygonLayer)_map.Layers.Add(pl);
      WindLineLayer.Symbolizer.ScaleMode = ScaleMode.Geographic;
      var scheme = WindLineLayer.Symbology;
      scheme.Categories.Clear();
      SetWindBarbCategories(scheme);

      pl = new FeatureSet(FeatureType.Polygon);
      pl.Projection = _map.Projection;
      CompLineLayer = (MapPolygonLayer)_map.Layers.Add(pl);
      CompLineLayer.Symbolizer.ScaleMode = ScaleMode.Geographic;
      scheme = CompLineLayer.Symbology;
      scheme.Categories.Clear();
      for (int i = 0; i < CompactingColors.Length; i++)
        scheme.Categories.Add(new PolygonCategory(CompactingColors[i], CompactingColors[i], 1.0));

      CompLineLayer.ApplyScheme(scheme);

      pl = new FeatureSet(FeatureType.Polygon);
      pl.Projection = _map.Projection;
      WaveLineLayer = (MapPolygonLayer)_map.Layers.Add(pl);
      WaveLineLayer.Symbolizer.ScaleMode = ScaleMode.Geographic;
      scheme = WaveLineLayer.Symbology;
      scheme.Categories.Clear();
      SetWaveBarbCategories(scheme);

      // The request, response and front layers are created in WGS84. Methods that add to them set
      // EPSG4326 and then reproject to the map projection.
      var fs = new FeatureSet(FeatureType.Point);
      fs.Projection = EPSG4326;
      RequestLayer = (MapPointLayer)_map.Layers.Add(fs);

      var tmpscheme = RequestLayer.Symbology;
      tmpscheme.Categories.Clear();
      // The category order origin, target, intermediate is relied upon by index elsewhere.
      tmpscheme.Categories.Add(new PointCategory(new PointSymbolizer(webBoreas.Properties.Resources.Origin, 24)));
      tmpscheme.Categories.Add(new PointCategory(new PointSymbolizer(webBoreas.Properties.Resources.Target, 48)));
      tmpscheme.Categories.Add(new PointCategory(new PointSymbolizer(Color.Blue, PointShape.Cross, 4)));
      RequestLayer.ApplyScheme(tmpscheme);

      fs = new FeatureSet(FeatureType.Line);
      fs.Projection = EPSG4326;
      ResponseLayer = (MapLineLayer)_map.Layers.Add(fs);
      // Needs ResponseLayer to be assigned first, because ResponseLinesSymbolizer reads its
      // symbology.
      ResponseLayer.ApplyScheme(ResponseLinesSymbolizer());

      fs = new FeatureSet(FeatureType.Point);
      fs.Projection = EPSG4326;
      FrontLayer = (MapPointLayer)_map.Layers.Add(fs);
      var pscheme = FrontLayer.Symbology;
      pscheme.Categories.Clear();

      // Front point categories 0 (yellow), 1 (red) and 2 (black) are chosen by the third value of
      // each front point in ShowFront.
      var nscat = new PointCategory(new PointSymbolizer(Color.Yellow, PointShape.Square, 3));
      pscheme.Categories.Add(nscat);

      var acat = new PointCategory(new PointSymbolizer(Color.Red, PointShape.Square, 3));
      pscheme.Categories.Add(acat);

      var RPIcat = new PointCategory(new PointSymbolizer(Color.Black, PointShape.Square, 3));
      pscheme.Categories.Add(RPIcat);
      FrontLayer.ApplyScheme(pscheme);

      fs = new FeatureSet(FeatureType.Line);
      fs.Projection = EPSG4326;
      FrontSausageLayer = (MapLineLayer)_map.Layers.Add(fs);
      var lscheme = FrontSausageLayer.Symbology;
      lscheme.Categories.Clear();

      // Category 0 draws the outline. Categories 1 to 3 draw route segments selected by route
      // point value + 1.
      var ncat = new LineCategory(new LineSymbolizer(Color.AliceBlue, 2));
      lscheme.Categories.Add(ncat);
      var acat2 = new LineCategory(new LineSymbolizer(Color.Yellow, 3));
      lscheme.Categories.Add(acat2);
      var RPIcat2 = new LineCategory(new LineSymbolizer(Color.Red, 3));
      lscheme.Categories.Add(RPIcat2);
      var RPIcat3 = new LineCategory(new LineSymbolizer(Color.Black, 3));
      lscheme.Categories.Add(RPIcat3);
      FrontSausageLayer.ApplyScheme(lscheme);

      fs = new FeatureSet(FeatureType.Line);
      fs.Projection = EPSG4326;
      FrontRpiLayer = (MapLineLayer)_map.Layers.Add(fs);
      var rlscheme = FrontRpiLayer.Symbology;
      rlscheme.Categories.Clear();

      var grcat = new LineCategory(new LineSymbolizer(Color.Gray, 3));
      rlscheme.Categories.Add(grcat);
      FrontRpiLayer.ApplyScheme(rlscheme);

      // Movie state is reset here as well as the boat layer, which holds at most one point.
      DelayValue = 1000;
      CancelFlag = false;
      SymbolFeature = new FeatureSet(FeatureType.Point);
      SymbolFeature.Projection = _map.Projection;
      SymbolLayer = (MapPointLayer)_map.Layers.Add(SymbolFeature);
      var symbolScheme = SymbolLayer.Symbology;
      symbolScheme.Categories.Clear();
      symbolScheme.Categories.Add(new PointCategory(new PointSymbolizer(webBoreas.Properties.Resources.boat, 24)));
      SymbolLayer.ApplyScheme(symbolScheme);
    }

    /// <summary>
    /// Creates a fresh depth point layer with a string "Depth" column and a label layer bound to
    /// it. ShowDepth calls it again to rebuild the layer, so each call adds a new layer to the map.
    /// </summary>
    public void CreateDepthLayer()
    {
      var depthFS = new FeatureSet(FeatureType.Point);
      depthFS.Projection = _map.Projection;
      depthFS.DataTable.Columns.Add(new DataColumn("Depth", typeof(string)));
      DepthPointLayer = (MapPointLayer)_map.Layers.Add(depthFS);
      var pscheme = DepthPointLayer.Symbology;
      pscheme.Categories.Clear();
      // Category 0 (blue) marks points that have a depth value. Category 1 (red) marks points
      // without one.
      pscheme.Categories.Add(new PointCategory(Color.Blue, PointShape.Star, 5));
      pscheme.Categories.Add(new PointCategory(Color.Red, PointShape.Star, 5));
      DepthPointLayer.ApplyScheme(pscheme);

      // The label layer is tied to both the feature layer and its feature set, and reads the Depth
      // column through the "[Depth]" expression.
      DepthLabelLayer = new MapLabelLayer(DepthPointLayer);
      DepthLabelLayer.FeatureLayer = DepthPointLayer;
      DepthLabelLayer.FeatureSet = depthFS;
      DepthLabelLayer.Symbology.Categories[0].Expression = "[Depth]";
      DepthPointLayer.LabelLayer = DepthLabelLayer;
    }


    /// <summary>
    /// Fills ResponseLayer's scheme with three strokes per VelocityColors entry, in the order solid
    /// (width 3), dotted (width 4) and wide solid (width 6). Category index = style + 3 * color
    /// index, 30 categories in all.
    /// </summary>
    private ILineScheme ResponseLinesSymbolizer()
    {
      var scheme = ResponseLayer.Symbology;
      scheme.Categories.Clear();

      for (int i1 = 0; i1 < VelocityColors.Length; i1++)
      {
        //solid
        var color = VelocityColors[i1];
        var tmpSimpleStroke = new SimpleStroke { Color = Color.FromArgb(color.Item1, color.Item2, color.Item3), DashStyle = System.Drawing.Drawing2D.DashStyle.Solid, Width = 3 };
        var tmpLineSymbol = new LineSymbolizer();
        tmpLineSymbol.Strokes.Add(tmpSimpleStroke);
        scheme.Categories.Add(new LineCategory(tmpLineSymbol));

        //drop
        tmpSimpleStroke = new SimpleStroke { Color = Color.FromArgb(color.Item1, color.Item2, color.Item3), DashStyle = System.Drawing.Drawing2D.DashStyle.Dot, Width = 4 };
        tmpLineSymbol = new LineSymbolizer();
        tmpLineSymbol.Strokes.Add(tmpSimpleStroke);
        scheme.Categories.Add(new LineCategory(tmpLineSymbol));

        //solidhighlight
        tmpSimpleStroke = new SimpleStroke { Color = Color.FromArgb(color.Item1, color.Item2, color.Item3), DashStyle = System.Drawing.Drawing2D.DashStyle.Solid, Width = 6 };
        tmpLineSymbol = new LineSymbolizer();
        tmpLineSymbol.Strokes.Add(tmpSimpleStroke);
        scheme.Categories.Add(new LineCategory(tmpLineSymbol));
      }
      return scheme;
    }


    /// <summary>
    /// Eight categories. The wave speed derived from a byte value selects one by its index in
    /// GetScheme.
    /// </summary>
    private static void SetWaveBarbCategories(IPolygonScheme scheme)
    {
      scheme.Categories.Add(new PolygonCategory(Color.AliceBlue, Color.AliceBlue, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.LightCyan, Color.LightBlue, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.LightBlue, Color.LightCyan, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.Blue, Color.Blue, 1.0));

      scheme.Categories.Add(new PolygonCategory(Color.DarkBlue, Color.DarkBlue, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.Violet, Color.Violet, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.Red, Color.Red, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.DarkRed, Color.DarkRed, 1.0));
    }

    /// <summary>
    /// Seven categories. GetScheme indexes them by wind speed divided by two.
    /// </summary>
    private static void SetWindBarbCategories(IPolygonScheme scheme)
    {
      scheme.Categories.Add(new PolygonCategory(Color.Green, Color.Green, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.GreenYellow, Color.GreenYellow, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.Yellow, Color.Yellow, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.Orange, Color.Orange, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.OrangeRed, Color.OrangeRed, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.Red, Color.Red, 1.0));
      scheme.Categories.Add(new PolygonCategory(Color.DarkRed, Color.DarkRed, 1.0));
    }

    /// <summary>
    /// First point gets origin (0), last gets target (1), the rest intermediate (2). A single point
    /// counts as the first and is shown as origin.
    /// </summary>
    public void CategorizeRequestLayer()
    {
      var fs = RequestLayer.FeatureSet;

      for (int i = 0; i < fs.Features.Count; i++)
      {
        int categoryType;

        if (i == 0)
          categoryType = 0;
        else if (i == fs.Features.Count - 1)
          categoryType = 1;
        else
          categoryType = 2;

        RequestLayer.SetCategory(i, RequestLayer.Symbology.Categories[categoryType]);
      }
    }
    
    /// <summary>
    /// Appends the route points, given as [x=longitude, y=latitude], to the request layer, then
    /// recategorizes and reprojects the whole feature set.
    /// </summary>
    public void ShowRequest(RouteSourceDataInfo r)
    {
      IFeatureSet fs = RequestLayer.FeatureSet;
      fs.Projection = EPSG4326;
      
      int count = r.RoutePoints.GetLength(0);

      for (int i = 0; i < count; i++)
      {
        var point = r.RoutePoints[i];
        fs.AddFeature(new DotSpatial.Topology.Point(point[0], point[1]));
      }

      // Categories are set before the reprojection, and InitializeVertices rebuilds the vertex
      // cache that the reprojection works on.
      CategorizeRequestLayer();
      fs.InitializeVertices();
      fs.Reproject(_map.Projection);

      _map.ResetBuffer();
    }

    /// <summary>
    /// Draws one two-point segment from each feature to the next, colored by the first feature's
    /// speed and styled by its direction and status. n features give n - 1 segments. Segments are
    /// appended to what is already in the layer.
    /// </summary>
    public void ShowResponse(Geojson.RouteResult rr)
    {
      // Speed band width: 20 * 0.1 = 2.
      const double dColorTh = 20 * .1;

      if (rr.features == null)
      {
        return;
      }

      IFeatureSet fs = ResponseLayer.FeatureSet;
      fs.Projection = EPSG4326;

      for (int i = 0; i < rr.features.Count-1; i++)
      {
        Geojson.Feature feature = rr.features[i], nextFeature = rr.features[i + 1];
        var curFeature = fs.AddFeature(new DotSpatial.Topology.LineString(new List<Coordinate>()));
        var tmpArray  = feature.geometry.coordinates;
        var tmpArray2 = nextFeature.geometry.coordinates;
        curFeature.BasicGeometry.Coordinates.Add(new Coordinate(tmpArray[0], tmpArray[1]));
        curFeature.BasicGeometry.Coordinates.Add(new Coordinate(tmpArray2[0], tmpArray2[1]));

        float fVel = feature.properties.Velocity;
        if (fVel > 20)
          fVel = 20;

        // Speed 7.5 gives 3.75, truncated to 3. Speed 20 gives 10, held at 9, the last
        // VelocityColors entry.
        int iCt = (int)(fVel / dColorTh);
        if (iCt > 9)
          iCt = 9;

        // Status -1 with Backward 0 picks the solid style (0). Status -1 with Backward 1 picks
        // dotted (1). Any other combination picks the wide highlight (2).
        int style = feature.properties.Backward == 0 && feature.properties.Status == -1 ? 0 : feature.properties.Backward == 1 && feature.properties.Status == -1 ? 1 : 2;
        // Speed band 3 with style 1 gives category 1 + 9 = 10, a dotted line in VelocityColors[3].
        int category = style + 3 * iCt;
        ResponseLayer.SetCategory(curFeature, ResponseLayer.Symbology.Categories[category]);
      }

      fs.InitializeVertices();
      fs.Reproject(_map.Projection);

      _map.ResetBuffer();
    }

    /// <summary>
    /// Also clears the response line and the movie boat through ClearResponse. Nothing is redrawn
    /// here except the refresh done by MovieClear.
    /// </summary>
    internal void ClearRR()
    {
      RequestLayer.FeatureSet.Features.Clear();
      ClearResponse();
    }

    internal void ClearResponse()
    {
      ResponseLayer.FeatureSet.Features.Clear();
      MovieClear();
    }

    /// <summary>
    /// Updates three layers on their own: each is cleared and redrawn only when its data in state
    /// is present. A null part leaves that layer's old features on screen.
    /// </summary>
    internal void ShowFront(TaskStateClient state)
    {
      if ( state.Front != null)
      {
        IFeatureSet fs = FrontLayer.FeatureSet;
        fs.Features.Clear();
        fs.Projection = EPSG4326;

        for (int i = 0; i < state.Front.Length; i++)
        {
          float[] point = state.Front[i];
          if (point != null)
          {
            double x = point[0];
            double y = point[1];
            // The third value of each point is truncated to an int and used directly as the
            // FrontLayer category index (0 to 2).
            int category = (int)point[2];
            var feature = fs.AddFeature(new DotSpatial.Topology.Point(x, y));
            FrontLayer.SetCategory(feature, FrontLayer.Symbology.Categories[category]);
          }
        }
        fs.Reproject(_map.Projection);
      }

      if ( state.Sausage != null )
      {
        var pts = new List<Coordinate>();
        var fs = FrontSausageLayer.FeatureSet;
        fs.Features.Clear();
        fs.Projection = EPSG4326;

        if (state.Sausage.Length!=0)
        {
          for (int i = 0; i < state.Sausage.Length; i++)
          {
            float[] point = state.Sausage[i];
            pts.Add(new DotSpatial.Topology.Coordinate(point[0], point[1]));
          }

          // The whole sausage is one polyline in category 0. The rough route is added only when
          // the sausage has points.
          LineString ls =  new DotSpatial.Topology.LineString(new List<DotSpatial.Topology.Coordinate>(pts));
          var feature = fs.AddFeature(ls);
          FrontSausageLayer.SetCategory(feature, FrontSausageLayer.Symbology.Categories[0]);

          if (state.RudeRoute!=null && state.RudeRoute.Length!=0)
          {
            for (int i = 1; i < state.RudeRoute.Length; i++)
            {
              float[] spoint = state.RudeRoute[i - 1];
              float[] fpoint = state.RudeRoute[i];
              LineString tmpls = new DotSpatial.Topology.LineString(new[] { new Coordinate(spoint[0], spoint[1]), new Coordinate(fpoint[0], fpoint[1]) });
              var feature2 = fs.AddFeature(tmpls);
              // Each segment takes its color from the value of its end point: 0 gives yellow
              // (category 1), 1 red, 2 black.
              FrontSausageLayer.SetCategory(feature2, FrontSausageLayer.Symbology.Categories[(int)fpoint[2] + 1]);
            }
          }
        }
        fs.Reproject(_map.Projection);
      }

      if (state.Rpi != null && state.Rpi.Length != 0)
      {
        var fs = FrontRpiLayer.FeatureSet;
        fs.Features.Clear();
        fs.Projection = EPSG4326;

        // One gray segment per pair of neighboring points. A single point clears the layer but
        // draws nothing.
        for (int i = 1; i < state.Rpi.Length; i++)
        {
          float[] point = state.Rpi[i - 1];
          float[] point2 = state.Rpi[i];
          LineString ls = new DotSpatial.Topology.LineString(new[] { new Coordinate(point[0], point[1]), new Coordinate(point2[0], point2[1]) });
          var feature = fs.AddFeature(ls);
          FrontRpiLayer.SetCategory(feature, FrontRpiLayer.Symbology.Categories[0]);
        }
        fs.Reproject(_map.Projection);
      }
      _map.ResetBuffer();
    }

    /// <summary>
    /// Empties the three front layers without redrawing the map.
    /// </summary>
    internal void ClearFront()
    {
      FrontLayer.FeatureSet.Features.Clear();
      FrontSausageLayer.FeatureSet.Features.Clear();
      FrontRpiLayer.FeatureSet.Features.Clear();
    }

    /// <summary>
    /// Marks a depth point where the user clicked. The click is converted to WGS84 for the depth
    /// query. With ground set, no query is sent and the point is stored with an empty label. A
    /// negative answer cancels the call.
    /// </summary>
    internal async void ShowDepth(WebClient webClient, Point point, bool ground)
    {
      var coor = _map.PixelToProj(point);
      var lat = coor.Y;
      var lon = coor.X;
      Transform(ref lon, ref lat, _map.Projection, EPSG4326);
      int depth = -1;
      if (!ground)
      {
        var answer = await webClient.GetDepthAsync((float)lat, (float)lon);
        if (answer < 0)
          return;

        depth = (int)answer;
      }
      // When points already exist, they are saved to Depths, the layer is removed and created
      // again, and the saved points are replayed below, which rebuilds the label layer with the
      // new point included.
      if (DepthPointLayer.FeatureSet.Features.Count > 0)
      {
        SaveFeatures(DepthPointLayer);
        ClearDepth(false);
        CreateDepthLayer();
      }
      // Replayed points keep their saved labels. An empty label puts them in the red category.
      foreach (var tupleValue in Depths)
      {
        var p = new DotSpatial.Topology.Point(new Coordinate(tupleValue.Item1, tupleValue.Item2));
        DotSpatial.Data.IFeature feature = DepthPointLayer.FeatureSet.AddFeature(p);
        feature.DataRow["Depth"] = tupleValue.Item3;
        DepthPointLayer.SetCategory(feature, DepthPointLayer.Symbology.Categories[(tupleValue.Item3 == string.Empty) ? 1 : 0]);
      }

      var newFeature = DepthPointLayer.FeatureSet.AddFeature(new DotSpatial.Topology.Point(coor.X, coor.Y));
      int cat;

      if (depth == -1)
      {
        newFeature.DataRow["Depth"] = "";
        cat = 1;
      }
      else
      {
        // A depth of exactly 200 is shown as ">200".
        newFeature.DataRow["Depth"] = (depth == 200) ? ">200" : depth.ToString();
        cat = 0;
      }

      DepthPointLayer.FeatureSet.InitializeVertices();
      DepthPointLayer.SetCategory(newFeature, DepthPointLayer.Symbology.Categories[cat]);

      // Labels sit 10 pixels off the point in a 12-point monospace font.
      DepthPointLayer.AddLabels("[Depth]", new Font(FontFamily.GenericMonospace, 12), Color.Black);
      DepthPointLayer.LabelLayer.Symbolizer.OffsetY = 10;
      DepthPointLayer.ShowLabels = true;
      _map.Refresh();
    }

    /// <summary>
    /// Maps a byte to 200 - 2 * byte: 0 gives 200, 50 gives 100, 100 gives 0.
    /// </summary>
    public int getDepthFromBarb(byte barb)
    {
      return 200 - barb * 2;
    }

    /// <summary>
    /// The byte holds speed * 24 + direction step. Each of the 24 steps is 15 degrees, and 90
    /// degrees is added, wrapping above 360.
    /// </summary>
    public void getSpeedAndDirectionFromBarb(byte barb, out int speed, out int direction, bool isComp = false)
    {
      // Byte 53 gives step 5, so 75 + 90 = 165 degrees. Byte 23 gives 345 + 90 = 435, which wraps
      // to 75. Step 18 gives exactly 360, which does not wrap.
      direction = (barb % 24) * 15;
      direction = direction + 90;
      if (direction > 360)
        direction = direction - 360;
      // Integer division: byte 53 gives speed 2, bytes 0 to 23 give speed 0, and 255 gives 10.
      speed = barb / 24;
    }

    /// <summary>
    /// Point is a struct, so p is a copy and the caller's point is not changed.
    /// </summary>
    public Point GetShiftedPoint(Point p, int byX, int byY) { p.X += byX; p.Y += byY; return p; }

    internal DotSpatial.Topology.Point GetDepthPoint(double lat, double lon)
    {
      var x = lon;
      var y = lat;
      Transform(ref x, ref y, EPSG4326, _map.Projection);
      return new DotSpatial.Topology.Point(x, y);
    }

    /// <summary>
    /// Builds a small seven-vertex outline, laid out in screen pixels around the point and then
    /// converted to map coordinates. It is rotated by angle degrees about the point. Its size
    /// follows the current view at the time of the call.
    /// </summary>
    internal LinearRing GetLinearRing(double lat, double lon, int angle, int scale, int group)
    {
      // Group 1 (wave) uses width divisor 2 or 1 with height 2. Other groups use 4 or 2 with
      // height 1, and the smaller divisor applies from scale 3 up.
      int pw, ph = 2;
      if (group == 1)
      {
        pw = scale < 3 ? 2 : 1;
      }
      else
      {
        pw = scale < 3 ? 4 : 2;
        ph = 1;
      }
      var x = lon;
      var y = lat;
      Transform(ref x, ref y, EPSG4326, _map.Projection);

      var pixel = _map.ProjToPixel(new Coordinate(x, y));
      // Half-length in pixels: 8 / pw gives 4 or 8 for waves and 2 or 4 for the other groups.
      int s2 = 8 / pw;
      var cloudLeftTop = GetShiftedPoint(pixel, -s2, 1);
      var cloudTopRight = GetShiftedPoint(pixel, 2, 1);
      var cloudTopRightEdge = GetShiftedPoint(cloudTopRight, 0, ph);
      var cloudRightBottom = GetShiftedPoint(pixel, s2, 0);
      var cloudBottomRight = GetShiftedPoint(pixel, 2, -ph);
      var cloudBottomRightEdge = GetShiftedPoint(cloudBottomRight, 0, -ph);
      var cloudBottomLeft = GetShiftedPoint(pixel, -s2, -ph);

      // Each pixel vertex is converted back to map coordinates, so the rotation below happens in
      // map units.
      var coordinates = new[]
      {
        _map.PixelToProj(cloudLeftTop),
        _map.PixelToProj(cloudTopRight),
        _map.PixelToProj(cloudTopRightEdge),
        _map.PixelToProj(cloudRightBottom),
        _map.PixelToProj(cloudBottomRightEdge),
        _map.PixelToProj(cloudBottomRight),
        _map.PixelToProj(cloudBottomLeft)
      };

      var cloud = new LinearRing(coordinates);

      // Degrees are converted to radians for Rotate, which turns the ring about the projected
      // center point.
      double radAngle = angle / 180.0 * Math.PI;
      cloud.Rotate(new Coordinate(x, y), radAngle);
      return cloud;
    }

    internal LineString GetWindArrow(double lat, double lon, int angle, int scale)
    {
      int pw = scale < 3 ? 2 : 4;
      var x = lon;
      var y = lat;
      Transform(ref x, ref y, EPSG4326, _map.Projection);

      var pixel = _map.ProjToPixel(new Coordinate(x, y));
      var toTheSouthEast = pixel;
      toTheSouthEast.X += 2 * pw;
      var toTheNorthWest = pixel;
      toTheNorthWest.X -= 2 * pw;
      var flag = pixel;
      flag.Y += pw;
      var toTheSouthEast1 = _map.PixelToProj(toTheSouthEast);
      var toTheNorthWest1 = _map.PixelToProj(toTheNorthWest);
      var flag1 = _map.PixelToProj(flag);

      var ls = new LineString(new[] { toTheNorthWest1, toTheSouthEast1, flag1 });
      double radAngle = angle / 180.0 * Math.PI;
      ls.Rotate(new Coordinate(x, y), radAngle);

      return ls;
    }

    /// <summary>
    /// Draws an arrow-like polyline from pixel offsets of size pw (1 below scale 4, otherwise 2).
    /// The path goes up, right, down, back right and left, and is rotated by angle degrees about
    /// the point.
    /// </summary>
    internal LineString GetCompArrow(double lat, double lon, int angle, int scale)
    {
      var pw = scale < 4 ? 1 : 2;
      var x = lon;
      var y = lat;
      Transform(ref x, ref y, EPSG4326, _map.Projection);
      var pixel = _map.ProjToPixel(new Coordinate(x, y));
      var rightTop = pixel;
      rightTop.X += pw;
      var topRight = pixel;
      topRight.Y -= 2 * pw;
      var top1 = pixel;
      top1.Y += 2 * pw;
      var leftBottom = pixel;
      leftBottom.X -= pw;
      var toTopRight = _map.PixelToProj(rightTop);
      var toTop = _map.PixelToProj(topRight);
      var toTop1 = _map.PixelToProj(top1);
      var toLeftBottom = _map.PixelToProj(leftBottom);
      var ls = new LineString(new[] { toTop, toTopRight, toTop1, toTopRight, toLeftBottom });

      double radAngle = angle / 180.0 * Math.PI;
      ls.Rotate(new Coordinate(x, y), radAngle);

      return ls;
    }

    /// <summary>
    /// Replaces Depths with the first coordinate and Depth text of each feature. The coordinates
    /// stay in map projection, as ShowDepth replays them.
    /// </summary>
    private void SaveFeatures(MapPointLayer pl)
    {
      Depths.Clear();
      foreach (var feature in pl.FeatureSet.Features)
      {
        Depths.Add(new Tuple<double, double, string>(feature.BasicGeometry.Coordinates[0].X,
          feature.BasicGeometry.Coordinates[0].Y, (string)feature.DataRow["Depth"]));
      }
    }

    /// <summary>
    /// Empties the depth and label layers and removes the depth layer from the map. The field keeps
    /// its reference, and Depths is wiped only when clrDepths is true, so ShowDepth can replay the
    /// points.
    /// </summary>
    internal void ClearDepth(bool clrDepths)
    {
      if (DepthPointLayer != null)
      {
        DepthPointLayer.FeatureSet.Features.Clear();
        DepthLabelLayer.FeatureSet.Features.Clear();
        _map.Layers.Remove(DepthPointLayer);
        if (clrDepths)
          Depths.Clear();
      }

    }

    /// <summary>
    /// Converts a screen click to map coordinates, adds it as a request point and returns it in
    /// WGS84, rounded to 6 decimals.
    /// </summary>
    public LatLon AddRequestPoint(Point dpoint)  //dpoint - in device coords
    {
      var fr = RequestLayer.FeatureSet;
      
      var coord = _map.PixelToProj(dpoint);
      var p = new DotSpatial.Topology.Point(coord);
      var newf = fr.AddFeature(p);

      int count = fr.Features.Count;
      // The first point is the origin. Every later point is shown as the target until the next one
      // arrives.
      RequestLayer.SetCategory(newf, RequestLayer.Symbology.Categories[count == 1 ? 0 : 1]);
      // With three or more points, the former target becomes intermediate. With two points, the
      // first stays the origin.
      if (count > 2)
      {
        var feature = fr.Features[count - 2];
        RequestLayer.SetCategory(feature, RequestLayer.Symbology.Categories[2]);
      }

      var lon = coord.X;
      var lat = coord.Y;
      Transform(ref lon, ref lat, _map.Projection, EPSG4326);
      _map.ResetBuffer();
      return new LatLon() { Lat = (float)Math.Round(lat, 6), Lon = (float)Math.Round(lon, 6) };
    }


    /// <summary>
    /// Puts the boat symbol at the row's position. The first call adds the point and later calls
    /// move its coordinate in place.
    /// </summary>
    public void MovieStep(RespTabInfo row)
    {
      var lon = row.Lon;
      var lat = row.Lat;
      Transform(ref lon, ref lat, EPSG4326, _map.Projection);

      if (SymbolFeature.Features.Count == 0)
      {
        var p = new DotSpatial.Topology.Point(lon, lat);
        SymbolFeature.AddFeature(p);
        SymbolLayer.SetCategory(0, SymbolLayer.Symbology.Categories[0]);
      }
      else
      {
        SymbolFeature.Features[0].BasicGeometry.Coordinates[0].X = lon;
        SymbolFeature.Features[0].BasicGeometry.Coordinates[0].Y = lat;
      }
      _map.Refresh();
      // Handles pending Windows Forms messages so the map repaints while a blocking loop such as
      // MoviePlay is running.
      System.Windows.Forms.Application.DoEvents();
    }


    /// <summary>
    /// Advances the grid selection one row per DelayValue milliseconds on the calling thread. It
    /// stops on an empty grid, after the last row, or when CancelFlag is seen set at the start of a
    /// pass.
    /// </summary>
    public void MoviePlay(DataGrid dg)
    {
      CancelFlag = false;
      while (!CancelFlag)
      {
        if (dg.Items.Count == 0)
          break;
        dg.ScrollIntoView(dg.SelectedItem);
        System.Threading.Thread.Sleep(DelayValue);

        // Post-increment: the old index is compared with the last row, so the loop stops after
        // moving past it. When the old index was already the last, the assignment is out of range.
        if (dg.SelectedIndex++ == dg.Items.Count - 1)
          break;
      }
      // Reset so the next MoviePlay starts fresh even after a pause.
      CancelFlag = false;
    }

    public void MoviePause()
    {
      CancelFlag = true;
    }

    /// <summary>
    /// Delta may be negative. The delay is clamped at 0 ms.
    /// </summary>
    public void MovieChangeDelay(int delta)
    {
      DelayValue += delta;
      if (DelayValue < 0)
        DelayValue = 0;
    }

    public void MovieClear()
    {
      SymbolFeature.Features.Clear();
      _map.Refresh();
    }

    /// <summary>
    /// Zoom band from the share of the full extent height that is in view. With p = view height /
    /// extent height * 100: exactly 120 gives 0, above 80 gives 1, above 40 gives 2, above 9 gives
    /// 3, and anything else gives 4.
    /// </summary>
    public int GetScale()
    {
      var et = _map.MapFrame.ViewExtents;
      var ex = _map.MapFrame.Extent;
      var p = et.Height/ex.Height*100;

      // Viewing half the extent height gives p = 50, so band 2. Closer zooms give higher bands.
      return p==120 ? 0 : p> 80 ? 1 : p>40 ? 2 : p>9 ? 3 : 4;
    }

    internal void ClearEnvironmentVectorLayer(int group)
    {
      // Group 0 is wind, 1 is wave, and any other value is compacting. GetEnvironmentVectorLayer
      // uses the same mapping.
      PolygonLayer layer = group==0 ? WindLineLayer : group==1 ? WaveLineLayer : CompLineLayer;
      layer.FeatureSet.Features.Clear();
    }

    internal PolygonLayer GetEnvironmentVectorLayer(int group)
    {
      return group == 0 ? WindLineLayer : group == 1 ? WaveLineLayer : CompLineLayer;
    }

    /// <summary>
    /// Draws rotated symbols for the wind, wave or compacting grid. Band 0 only clears the layer.
    /// Otherwise the byte grid is read from the .dat cache or downloaded and cached, then sampled
    /// at a step set by the band.
    /// </summary>
    internal async void ShowEnvironmentVectorLayer(WebClient webClient, FrcInfo frc, int scale, int group)
    {
      if (scale == 0 )
      {
        ClearEnvironmentVectorLayer(group);
        return;
      }

      GridZoneInfo zone = Zones[group];
      // Data type by group: 6 for wind, 9 for wave, 41 for compacting.
      var pars = new DataTaskParams(group == 2 ? 41 : group == 1 ? 9 : 6, frc.ID, 0, frc.FDate, zone);
      // The type and forecast id are joined with no separator: type 6 with forecast 15 gives
      // "615.dat".
      var fname = Path.Combine(RastersCachePath, $"{pars.DataType}{pars.ID_Frc}.dat");

      byte[][] buffer;
      if ( !File.Exists(fname) )
      {
        buffer = await webClient.GetDataAsync(pars);
        if (buffer == null) return;
        SerializeBuffer(buffer, fname);
      }
      else
        DeserializeBuffer(out buffer, fname);
      var layer = GetEnvironmentVectorLayer(group);
      var fs = layer.FeatureSet;
      fs.Features.Clear();
      fs.Projection = _map.Projection;

      long ice_square_num = 0;
      // Cells are numbered from 1, so square number n + 1 is looked up for counter n.
      while ( ice_square_num  < zone.Cols * zone.Rows )
      {
        zone.GetPositionBySquareNumber(ice_square_num + 1, out int row, out int col);
        if (buffer[row] != null)
        { 
          var barb = buffer[row][col];
          zone.GetCoordsByIceSquareNumber(ice_square_num + 1, out double lat, out double lon);
          getSpeedAndDirectionFromBarb(barb, out int speed, out int direction, group == 2);
          // Cells with speed 0 get no symbol.
          if (speed > 0)
          {
            var cloud = GetLinearRing(lat, lon, direction, scale, group);
            var currfeature = fs.AddFeature(cloud);
            layer.SetCategory(currfeature, GetScheme(group, speed));
          }
        }
        // Step by band: 12 / 1 = 12, 12 / 2 = 6, 12 / 3 = 4, 12 / 4 = 3, so zooming in draws
        // denser symbols.
        ice_square_num += 12 / scale;
      }
      _map.Refresh();
    }

    /// <summary>
    /// Wind halves the speed to choose among its seven categories. Wave and compacting use the
    /// speed as the index.
    /// </summary>
    internal IFeatureCategory GetScheme(int group, int index)
    {
      return group == 0 ? WindLineLayer.Symbology.Categories[index/2]:
                          group == 1 ? WaveLineLayer.Symbology.Categories[index]:
                                       CompLineLayer.Symbology.Categories[index];
    }

    /// <summary>
    /// Ten colors from dark red to light orange, indexed by speed band in ShowResponse. Each color
    /// gets three line styles in ResponseLinesSymbolizer.
    /// </summary>
    private static Tuple<int, int, int>[] VelocityColors = new Tuple<int, int, int>[]
    {
      new Tuple<int, int, int>(0xa4, 0, 0),
      new Tuple<int, int, int>(0xb6, 0x19, 0x0a),
      new Tuple<int, int, int>(0xcb, 0x32, 0x1a),
      new Tuple<int, int, int>(0xd8, 0x4a, 0x24),
      new Tuple<int, int, int>(0xec, 0x66, 0x33),
      new Tuple<int, int, int>(0xff, 0x7e, 0x40),
      new Tuple<int, int, int>(0xff, 0x99, 0x58),
      new Tuple<int, int, int>(0xff, 0xb2, 0x72),
      new Tuple<int, int, int>(0xff, 0xcb, 0x8d),
      new Tuple<int, int, int>(0xfd, 0xe6, 0xa3)
    };

  }



}
