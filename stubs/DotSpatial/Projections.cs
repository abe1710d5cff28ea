// Stand-in for DotSpatial 1.9 (DotSpatial.Projections), which NuGet does not serve: the members webBoreas calls.
// The transform is real: it hands on to Debian's PROJ library (libproj) through P/Invoke.
using System;
using System.Runtime.InteropServices;

namespace DotSpatial.Projections
{
  public class ProjectionInfo
  {
    /// <summary>
    /// What PROJ takes as a CRS: "EPSG:n", a proj4 string or WKT
    /// </summary>
    public string Definition;

    public static ProjectionInfo FromEpsgCode(int epsgCode)
    {
      return new ProjectionInfo { Definition = "EPSG:" + epsgCode };
    }

    public static ProjectionInfo FromProj4String(string proj4String)
    {
      return new ProjectionInfo { Definition = proj4String };
    }
  }

  public static class Reproject
  {
    /// <summary>
    /// Transforms numPoints x, y pairs of xy, from startIndex on, in place; x is the longitude for geographic systems
    /// </summary>
    public static void ReprojectPoints(double[] xy, double[] z, ProjectionInfo source, ProjectionInfo dest, int startIndex, int numPoints)
    {
      IntPtr pj = proj_create_crs_to_crs(IntPtr.Zero, source.Definition, dest.Definition, IntPtr.Zero);
      if (pj == IntPtr.Zero)
        throw new ArgumentException($"PROJ cannot transform {source.Definition} to {dest.Definition}");
      IntPtr lonLat = proj_normalize_for_visualization(IntPtr.Zero, pj);
      proj_destroy(pj);
      var stride = (IntPtr)(2 * sizeof(double));
      proj_trans_generic(lonLat, 1, ref xy[2 * startIndex], stride, (IntPtr)numPoints, ref xy[2 * startIndex + 1], stride, (IntPtr)numPoints,
                         IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
      proj_destroy(lonLat);
    }

    [DllImport("proj")]
    private static extern IntPtr proj_create_crs_to_crs(IntPtr ctx, string source, string target, IntPtr area);

    [DllImport("proj")]
    private static extern IntPtr proj_normalize_for_visualization(IntPtr ctx, IntPtr pj);

    [DllImport("proj")]
    private static extern IntPtr proj_trans_generic(IntPtr pj, int direction, ref double x, IntPtr sx, IntPtr nx, ref double y, IntPtr sy, IntPtr ny,
                                                    IntPtr z, IntPtr sz, IntPtr nz, IntPtr t, IntPtr st, IntPtr nt);

    [DllImport("proj")]
    private static extern IntPtr proj_destroy(IntPtr pj);
  }
}
