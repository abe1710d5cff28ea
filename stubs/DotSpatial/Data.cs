// Stand-in for DotSpatial 1.9 (DotSpatial.Data, .Data.Rasters.GdalExtension, .Serialization), which NuGet does not
// serve: the members webBoreas calls. Feature sets keep their features and reproject them through PROJ; rasters are
// saved as grids that GDAL reads; opened images and rasters keep their file, as nothing here draws them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using DotSpatial.Projections;
using DotSpatial.Topology;

namespace DotSpatial.Data
{
  public enum FeatureType { Point, Line, Polygon }

  public interface IFeature
  {
    IBasicGeometry BasicGeometry { get; }
    DataRow DataRow { get; }
  }

  public class Feature : IFeature
  {
    public IBasicGeometry BasicGeometry { get; set; }
    public DataRow DataRow { get; set; }
  }

  public interface IFeatureSet
  {
    FeatureType FeatureType { get; }
    IList<IFeature> Features { get; }
    ProjectionInfo Projection { get; set; }
    IFeature AddFeature(IBasicGeometry geometry);
    void Reproject(ProjectionInfo targetProjection);
    void InitializeVertices();
  }

  public class FeatureSet : IFeatureSet
  {
    public FeatureType FeatureType { get; }
    public IList<IFeature> Features { get; } = new List<IFeature>();
    public ProjectionInfo Projection { get; set; }
    public DataTable DataTable { get; } = new DataTable();

    public FeatureSet(FeatureType featureType)
    {
      FeatureType = featureType;
    }

    public IFeature AddFeature(IBasicGeometry geometry)
    {
      var feature = new Feature { BasicGeometry = geometry, DataRow = DataTable.NewRow() };
      DataTable.Rows.Add(feature.DataRow);
      Features.Add(feature);
      return feature;
    }

    public void Reproject(ProjectionInfo targetProjection)
    {
      var coords = Features.SelectMany(f => f.BasicGeometry.Coordinates).ToList();
      if (coords.Count > 0)
      {
        var xy = coords.SelectMany(c => new[] { c.X, c.Y }).ToArray();
        DotSpatial.Projections.Reproject.ReprojectPoints(xy, new double[coords.Count], Projection, targetProjection, 0, coords.Count);
        for (int i = 0; i < coords.Count; i++)
        {
          coords[i].X = xy[2 * i];
          coords[i].Y = xy[2 * i + 1];
        }
      }
      Projection = targetProjection;
    }

    /// <summary>
    /// Builds the drawing buffers in DotSpatial; this stand-in draws nothing, so there is nothing to build
    /// </summary>
    public void InitializeVertices()
    {
    }
  }

  /// <summary>
  /// A polygon shapefile (the kind webBoreas opens): one feature a record, its projection from the .prj
  /// </summary>
  public class Shapefile : FeatureSet
  {
    private Shapefile() : base(FeatureType.Polygon)
    {
    }

    public static Shapefile OpenFile(string fileName)
    {
      var sf = new Shapefile();
      var prj = Path.ChangeExtension(fileName, ".prj");
      if (File.Exists(prj))
        sf.Projection = new ProjectionInfo { Definition = File.ReadAllText(prj) };
      using (var reader = new BinaryReader(File.OpenRead(fileName)))
      {
        reader.BaseStream.Seek(100, SeekOrigin.Begin);
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
          reader.ReadBytes(8);
          if (reader.ReadInt32() == 0)
            continue;
          reader.ReadBytes(32);
          int numParts = reader.ReadInt32(), numPoints = reader.ReadInt32();
          // Part offsets are skipped, so every part of a record goes into one ring; DotSpatial
          // builds a polygon with shell and holes from the parts.
          reader.ReadBytes(4 * numParts);
          var coords = new List<Coordinate>();
          for (int i = 0; i < numPoints; i++)
            coords.Add(new Coordinate(reader.ReadDouble(), reader.ReadDouble()));
          sf.AddFeature(new LinearRing(coords));
        }
      }
      return sf;
    }
  }

  public interface IRaster
  {
  }

  public class Raster : IRaster, IDisposable
  {
    public string Filename;
    public int NumRows;
    public int NumColumns;
    public double CellHeight;
    public double CellWidth;
    public Type DataType;
    public double NoDataValue;
    public double Xllcenter;
    public double Yllcenter;
    public double Minimum;
    public double Maximum;
    public ProjectionInfo Projection;

    public static IRaster Open(string fileName)
    {
      // Reads nothing from the file: the raster keeps only its name, with zero rows and columns
      // and no values, whereas DotSpatial opens it through a raster provider that fills in size
      // and data.
      return new Rasters.GdalExtension.GdalRaster<float>(fileName);
    }

    public void Close()
    {
    }

    public void Dispose()
    {
    }
  }

  public class Raster<T> : Raster where T : IConvertible
  {
    public T[][] Data;
    public ValueGrid<T> Value;

    public Raster(int numRows, int numColumns)
    {
      NumRows = numRows;
      NumColumns = numColumns;
    }

    public void GetStatistics()
    {
      var values = Data.SelectMany(row => row).Select(v => v.ToDouble(CultureInfo.InvariantCulture)).Where(v => v != NoDataValue).ToList();
      Minimum = values.Count == 0 ? NoDataValue : values.Min();
      Maximum = values.Count == 0 ? NoDataValue : values.Max();
    }

    /// <summary>
    /// Saves the raster as an ASCII grid, which GDAL reads whatever the file's extension
    /// </summary>
    public void SaveAs(string fileName)
    {
      Filename = fileName;
      Directory.CreateDirectory(Path.GetDirectoryName(fileName));
      using (var writer = new StreamWriter(fileName))
      {
        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "ncols {0}\nnrows {1}\nxllcenter {2}\nyllcenter {3}\ndx {4}\ndy {5}\nNODATA_value {6}",
                                       NumColumns, NumRows, Xllcenter, Yllcenter, CellWidth, CellHeight, NoDataValue));
        foreach (var row in Data)
          writer.WriteLine(string.Join(" ", row.Select(v => v.ToString(CultureInfo.InvariantCulture))));
      }
    }
  }

  public class ValueGrid<T> where T : IConvertible
  {
    public readonly Raster<T> Raster;

    public ValueGrid(Raster<T> raster)
    {
      Raster = raster;
    }
  }

  public class ImageData
  {
    public string Filename;
  }
}

namespace DotSpatial.Data.Rasters.GdalExtension
{
  public class GdalRaster<T> : Raster<T> where T : IConvertible
  {
    public GdalRaster(string fileName) : base(0, 0)
    {
      Filename = fileName;
    }
  }

  public class GdalImageProvider
  {
    public ImageData Open(string fileName)
    {
      // Only records the file name; GDAL's image provider in DotSpatial opens the file and reads
      // its bands.
      return new ImageData { Filename = fileName };
    }
  }
}

namespace DotSpatial.Serialization
{
  // webBoreas names this namespace but calls nothing in it
}
