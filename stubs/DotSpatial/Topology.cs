// Stand-in for DotSpatial 1.9 (DotSpatial.Topology), which NuGet does not serve: the members webBoreas calls.
using System;
using System.Collections.Generic;

namespace DotSpatial.Topology
{
  /// <summary>
  /// Coordinates here hold only X and Y, unlike the library's Coordinate, which also carries Z.
  /// </summary>
  public class Coordinate
  {
    public double X;
    public double Y;

    public Coordinate(double x, double y)
    {
      X = x;
      Y = y;
    }
  }

  public interface IBasicGeometry
  {
    IList<Coordinate> Coordinates { get; }
  }

  public class Geometry : IBasicGeometry
  {
    public IList<Coordinate> Coordinates { get; } = new List<Coordinate>();

    /// <summary>
    /// Rotates every coordinate counterclockwise about origin by radAngle radians
    /// </summary>
    public void Rotate(Coordinate origin, double radAngle)
    {
      double cos = Math.Cos(radAngle), sin = Math.Sin(radAngle);
      foreach (var c in Coordinates)
      {
        double dx = c.X - origin.X, dy = c.Y - origin.Y;
        c.X = origin.X + dx * cos - dy * sin;
        c.Y = origin.Y + dx * sin + dy * cos;
      }
    }
  }

  public class Point : Geometry
  {
    public Point(double x, double y)
    {
      Coordinates.Add(new Coordinate(x, y));
    }

    public Point(Coordinate c) : this(c.X, c.Y)
    {
    }
  }

  public class LineString : Geometry
  {
    public LineString(IEnumerable<Coordinate> coordinates)
    {
      foreach (var c in coordinates)
        Coordinates.Add(new Coordinate(c.X, c.Y));
    }
  }

  public class LinearRing : LineString
  {
    public LinearRing(IEnumerable<Coordinate> coordinates) : base(coordinates)
    {
    }
  }
}
