// Stand-in for DotSpatial 1.9 (DotSpatial.Controls), which NuGet does not serve: the members webBoreas calls.
// Map is a Windows Forms control that keeps its layers, projection and view extent, maps its pixels onto the
// view extent and zooms with the mouse wheel; it draws nothing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DotSpatial.Data;
using DotSpatial.Projections;
using DotSpatial.Symbology;
using DotSpatial.Topology;
using Point = System.Drawing.Point;

namespace DotSpatial.Controls
{
  public class Extent
  {
    public double MinX;
    public double MinY;
    public double MaxX;
    public double MaxY;

    public Extent(double minX, double minY, double maxX, double maxY)
    {
      MinX = minX;
      MinY = minY;
      MaxX = maxX;
      MaxY = maxY;
    }

    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;
  }

  public class MapPointLayer : PointLayer
  {
    public MapPointLayer(IFeatureSet featureSet) : base(featureSet)
    {
    }
  }

  public class MapLineLayer : LineLayer
  {
    public MapLineLayer(IFeatureSet featureSet) : base(featureSet)
    {
    }
  }

  public class MapPolygonLayer : PolygonLayer
  {
    public MapPolygonLayer(IFeatureSet featureSet) : base(featureSet)
    {
    }
  }

  public class MapLabelLayer : LabelLayer
  {
    public MapLabelLayer(IFeatureLayer featureLayer) : base(featureLayer)
    {
    }
  }

  public class MapImageLayer : ILayer
  {
    public readonly ImageData Image;
    public ProjectionInfo Projection;

    public MapImageLayer(ImageData image)
    {
      Image = image;
    }
  }

  public class MapRasterLayer : ILayer
  {
    public readonly IRaster DataSet;
    public readonly RasterSymbolizer Symbolizer = new RasterSymbolizer();

    public MapRasterLayer(IRaster raster)
    {
      DataSet = raster;
    }

    /// <summary>
    /// Draws the raster through its scheme in DotSpatial; this stand-in draws nothing
    /// </summary>
    public void WriteBitmap()
    {
    }
  }

  public class MapLayerCollection : List<ILayer>
  {
    public IFeatureLayer Add(IFeatureSet featureSet)
    {
      FeatureLayer layer = featureSet.FeatureType == FeatureType.Point ? new MapPointLayer(featureSet)
        : featureSet.FeatureType == FeatureType.Line ? (FeatureLayer)new MapLineLayer(featureSet) : new MapPolygonLayer(featureSet);
      Add(layer);
      return layer;
    }

    public MapRasterLayer Add(IRaster raster)
    {
      var layer = new MapRasterLayer(raster);
      Add(layer);
      return layer;
    }

    public void Move(ILayer layer, int newPosition)
    {
      Remove(layer);
      Insert(newPosition, layer);
    }
  }

  public class MapFrame
  {
    private readonly MapLayerCollection layers;

    public Extent ViewExtents { get; set; } = new Extent(-1, -1, 1, 1);

    public MapFrame(MapLayerCollection layers)
    {
      this.layers = layers;
    }

    /// <summary>
    /// The extent of all the features of the feature layers
    /// </summary>
    public Extent Extent
    {
      get
      {
        var coords = layers.OfType<FeatureLayer>().SelectMany(l => l.FeatureSet.Features).SelectMany(f => f.BasicGeometry.Coordinates).ToList();
        return new Extent(coords.Min(c => c.X), coords.Min(c => c.Y), coords.Max(c => c.X), coords.Max(c => c.Y));
      }
    }
  }

  public class Map : Control
  {
    public ProjectionInfo Projection { get; set; }
    public MapLayerCollection Layers { get; } = new MapLayerCollection();
    public MapFrame MapFrame { get; }

    public Map()
    {
      MapFrame = new MapFrame(Layers);
    }

    public MapImageLayer[] GetImageLayers()
    {
      return Layers.OfType<MapImageLayer>().ToArray();
    }

    public MapRasterLayer[] GetRasterLayers()
    {
      return Layers.OfType<MapRasterLayer>().ToArray();
    }

    public Coordinate PixelToProj(Point position)
    {
      var e = MapFrame.ViewExtents;
      return new Coordinate(e.MinX + position.X * e.Width / Width, e.MaxY - position.Y * e.Height / Height);
    }

    public Point ProjToPixel(Coordinate location)
    {
      var e = MapFrame.ViewExtents;
      return new Point((int)Math.Round((location.X - e.MinX) * Width / e.Width), (int)Math.Round((e.MaxY - location.Y) * Height / e.Height));
    }

    public void ResetBuffer()
    {
      // Only invalidates the control; DotSpatial's Map redraws its layers into the buffer here,
      // while this Map paints nothing.
      Invalidate();
    }

    /// <summary>
    /// Views all the features with a tenth of the extent's size as margin on each side
    /// </summary>
    public void ZoomToMaxExtent()
    {
      var e = MapFrame.Extent;
      MapFrame.ViewExtents = new Extent(e.MinX - e.Width / 10, e.MinY - e.Height / 10, e.MaxX + e.Width / 10, e.MaxY + e.Height / 10);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
      var center = PixelToProj(e.Location);
      var v = MapFrame.ViewExtents;
      double k = e.Delta > 0 ? 0.8 : 1.25;
      MapFrame.ViewExtents = new Extent(center.X - (center.X - v.MinX) * k, center.Y - (center.Y - v.MinY) * k,
                                        center.X + (v.MaxX - center.X) * k, center.Y + (v.MaxY - center.Y) * k);
      base.OnMouseWheel(e);
    }
  }
}
