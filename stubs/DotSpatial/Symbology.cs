// Stand-in for DotSpatial 1.9 (DotSpatial.Symbology), which NuGet does not serve: the members webBoreas calls.
// Layers, schemes, categories and symbolizers keep what they are given; nothing here draws.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using DotSpatial.Data;

namespace DotSpatial.Symbology
{
  /// <summary>
  /// Keeps styling as plain data: a layer maps each feature to the category given by SetCategory,
  /// and AddLabels creates its LabelLayer, with one label category, only on the first call, with
  /// later calls just rewriting the expression, font and color.
  /// </summary>
  public enum ScaleMode { Simple, Geographic }

  public enum PointShape { Cross, Square, Star }

  public enum ColorSchemeType { HillShade, PinkToGreen }

  public class ColorCategory
  {
    public double Minimum;
    public double Maximum;
    public Color LowColor;
    public Color HighColor;

    public ColorCategory(double startValue, double endValue, Color lowColor, Color highColor)
    {
      Minimum = startValue;
      Maximum = endValue;
      LowColor = lowColor;
      HighColor = highColor;
    }

    public ColorCategory(double value, Color color) : this(value, value, color, color)
    {
    }
  }

  public class ColorScheme
  {
    public List<ColorCategory> Categories { get; } = new List<ColorCategory>();

    public void AddCategory(ColorCategory category)
    {
      Categories.Add(category);
    }

    /// <summary>
    /// Two categories, min to the middle and the middle to max, graded along the scheme's three colors
    /// </summary>
    public void ApplyScheme(ColorSchemeType schemeType, double min, double max)
    {
      var colors = schemeType == ColorSchemeType.HillShade
        ? new[] { Color.DarkGreen, Color.Khaki, Color.SaddleBrown }
        : new[] { Color.HotPink, Color.White, Color.Green };
      double middle = (min + max) / 2;
      Categories.Clear();
      Categories.Add(new ColorCategory(min, middle, colors[0], colors[1]));
      Categories.Add(new ColorCategory(middle, max, colors[1], colors[2]));
    }
  }

  public interface IFeatureSymbolizer
  {
    ScaleMode ScaleMode { get; set; }
  }

  public class FeatureSymbolizer : IFeatureSymbolizer
  {
    public ScaleMode ScaleMode { get; set; }
  }

  public class PointSymbolizer : FeatureSymbolizer
  {
    public Image Image;
    public Color Color;
    public PointShape PointShape;
    public double Size;

    public PointSymbolizer(Image image, double size)
    {
      Image = image;
      Size = size;
    }

    public PointSymbolizer(Color color, PointShape shape, double size)
    {
      Color = color;
      PointShape = shape;
      Size = size;
    }
  }

  public class SimpleStroke
  {
    public Color Color;
    public DashStyle DashStyle;
    public double Width;
  }

  public class LineSymbolizer : FeatureSymbolizer
  {
    public readonly List<SimpleStroke> Strokes = new List<SimpleStroke>();

    public LineSymbolizer()
    {
    }

    public LineSymbolizer(Color color, double width)
    {
      Strokes.Add(new SimpleStroke { Color = color, Width = width });
    }
  }

  public class PolygonSymbolizer : FeatureSymbolizer
  {
    public Color FillColor;
    public Color OutlineColor;
    public double OutlineWidth = 1;

    public PolygonSymbolizer(Color fillColor, Color outlineColor)
    {
      FillColor = fillColor;
      OutlineColor = outlineColor;
    }
  }

  public class LabelSymbolizer
  {
    public Font Font;
    public Color FontColor;
    public float OffsetY;
  }

  public interface IFeatureCategory
  {
  }

  public class FeatureCategory : IFeatureCategory
  {
    public FeatureSymbolizer Symbolizer;
  }

  public class PointCategory : FeatureCategory
  {
    public PointCategory(PointSymbolizer symbolizer)
    {
      Symbolizer = symbolizer;
    }

    public PointCategory(Color color, PointShape shape, double size) : this(new PointSymbolizer(color, shape, size))
    {
    }
  }

  public class LineCategory : FeatureCategory
  {
    public LineCategory(LineSymbolizer symbolizer)
    {
      Symbolizer = symbolizer;
    }
  }

  public class PolygonCategory : FeatureCategory
  {
    public PolygonCategory(Color fillColor, Color outlineColor, double outlineWidth)
    {
      Symbolizer = new PolygonSymbolizer(fillColor, outlineColor) { OutlineWidth = outlineWidth };
    }
  }

  public class LabelCategory
  {
    public string Expression;
  }

  public class FeatureScheme<T>
  {
    public List<T> Categories { get; } = new List<T>();
  }

  public interface ILineScheme
  {
    List<LineCategory> Categories { get; }
  }

  public interface IPolygonScheme
  {
    List<PolygonCategory> Categories { get; }
  }

  public class PointScheme : FeatureScheme<PointCategory>
  {
  }

  public class LineScheme : FeatureScheme<LineCategory>, ILineScheme
  {
  }

  public class PolygonScheme : FeatureScheme<PolygonCategory>, IPolygonScheme
  {
  }

  public interface ILayer
  {
  }

  public interface IFeatureLayer : ILayer
  {
    IFeatureSet FeatureSet { get; }
    IFeatureSymbolizer Symbolizer { get; set; }
  }

  public class FeatureLayer : IFeatureLayer
  {
    public IFeatureSet FeatureSet { get; }
    public IFeatureSymbolizer Symbolizer { get; set; } = new FeatureSymbolizer();
    public readonly Dictionary<IFeature, IFeatureCategory> FeatureCategories = new Dictionary<IFeature, IFeatureCategory>();
    public LabelLayer LabelLayer;
    public bool ShowLabels;

    public FeatureLayer(IFeatureSet featureSet)
    {
      FeatureSet = featureSet;
    }

    public void SetCategory(IFeature feature, IFeatureCategory category)
    {
      FeatureCategories[feature] = category;
    }

    public void SetCategory(int index, IFeatureCategory category)
    {
      SetCategory(FeatureSet.Features[index], category);
    }

    public void AddLabels(string expression, Font font, Color fontColor)
    {
      if (LabelLayer == null)
        LabelLayer = new LabelLayer(this);
      LabelLayer.Symbology.Categories[0].Expression = expression;
      LabelLayer.Symbolizer.Font = font;
      LabelLayer.Symbolizer.FontColor = fontColor;
    }
  }

  public class FeatureLayer<TScheme> : FeatureLayer
  {
    public TScheme Symbology { get; private set; }

    public FeatureLayer(IFeatureSet featureSet, TScheme scheme) : base(featureSet)
    {
      Symbology = scheme;
    }

    public void ApplyScheme(TScheme scheme)
    {
      Symbology = scheme;
    }
  }

  public class PointLayer : FeatureLayer<PointScheme>
  {
    public PointLayer(IFeatureSet featureSet) : base(featureSet, new PointScheme())
    {
    }
  }

  public class LineLayer : FeatureLayer<ILineScheme>
  {
    public LineLayer(IFeatureSet featureSet) : base(featureSet, new LineScheme())
    {
    }
  }

  public class PolygonLayer : FeatureLayer<IPolygonScheme>
  {
    public PolygonLayer(IFeatureSet featureSet) : base(featureSet, new PolygonScheme())
    {
    }
  }

  public class LabelLayer : ILayer
  {
    public IFeatureLayer FeatureLayer;
    public IFeatureSet FeatureSet;
    public readonly FeatureScheme<LabelCategory> Symbology = new FeatureScheme<LabelCategory>();
    public readonly LabelSymbolizer Symbolizer = new LabelSymbolizer();

    public LabelLayer(IFeatureLayer featureLayer)
    {
      FeatureLayer = featureLayer;
      FeatureSet = featureLayer.FeatureSet;
      Symbology.Categories.Add(new LabelCategory());
    }
  }

  public class RasterSymbolizer
  {
    public ColorScheme Scheme;
    public Color NoDataColor;
  }
}
