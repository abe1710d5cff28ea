// Stand-in for the GDAL C# bindings (OSGeo.GDAL, OSGeo.OSR), which NuGet does not serve: the members webBoreas
// calls, handing on to Debian's libgdal through P/Invoke, so that opens, warps and copies really happen.
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace OSGeo.GDAL
{
  public enum Access { GA_ReadOnly = 0 }

  public enum ResampleAlg { GRA_NearestNeighbour = 0 }

  public class Dataset : IDisposable
  {
    internal IntPtr Handle;

    internal Dataset(IntPtr handle)
    {
      Handle = handle;
    }

    ~Dataset()
    {
      Dispose();
    }

    public static HandleRef getCPtr(Dataset obj)
    {
      return new HandleRef(obj, obj.Handle);
    }

    public void Dispose()
    {
      if (Handle != IntPtr.Zero)
        Gdal.GDALClose(Handle);
      Handle = IntPtr.Zero;
    }
  }

  public class Driver
  {
    internal IntPtr Handle;

    public Dataset CreateCopy(string utf8_path, Dataset src, int strict, string[] options, Gdal.GDALProgressFuncDelegate callback, string callback_data)
    {
      // callback_data is ignored and a null pointer is passed instead, while the bindings hand it
      // on to the progress callback.
      return new Dataset(Gdal.Check(Gdal.GDALCreateCopy(Handle, utf8_path, src.Handle, strict, Gdal.List(options), callback, IntPtr.Zero)));
    }
  }

  /// <summary>
  /// A pointer to an array of dataset handles
  /// </summary>
  public class SWIGTYPE_p_p_GDALDatasetShadow
  {
    internal IntPtr Pointer;

    public SWIGTYPE_p_p_GDALDatasetShadow(IntPtr cPtr, bool futureUse, object owner)
    {
      Pointer = cPtr;
    }
  }

  public class GDALWarpAppOptions
  {
    internal IntPtr Handle;

    public GDALWarpAppOptions(string[] options)
    {
      Handle = Gdal.Check(Gdal.GDALWarpAppOptionsNew(Gdal.List(options), IntPtr.Zero));
    }

    /// <summary>
    /// There is no Dispose here, so the options are freed only when the finalizer runs; the
    /// bindings' class can also free them at once through Dispose.
    /// </summary>
    ~GDALWarpAppOptions()
    {
      Gdal.GDALWarpAppOptionsFree(Handle);
    }
  }

  public static class Gdal
  {
    public delegate int GDALProgressFuncDelegate(double Complete, IntPtr Message, IntPtr Data);

    /// <summary>
    /// Registers every driver the first time Gdal is used, so no AllRegister call is needed; the
    /// bindings leave that call to the caller.
    /// </summary>
    static Gdal()
    {
      GDALAllRegister();
    }

    public static Dataset Open(string utf8_path, Access eAccess)
    {
      return new Dataset(Check(GDALOpen(utf8_path, eAccess)));
    }

    public static Driver GetDriverByName(string name)
    {
      return new Driver { Handle = Check(GDALGetDriverByName(name)) };
    }

    public static Dataset AutoCreateWarpedVRT(Dataset src_ds, string src_wkt, string dst_wkt, ResampleAlg eResampleAlg, double maxerror)
    {
      return new Dataset(Check(GDALAutoCreateWarpedVRT(src_ds.Handle, src_wkt, dst_wkt, eResampleAlg, maxerror, IntPtr.Zero)));
    }

    public static Dataset wrapper_GDALWarpDestName(string dest, int object_list_count, SWIGTYPE_p_p_GDALDatasetShadow poObjects,
                                                   GDALWarpAppOptions warpAppOptions, GDALProgressFuncDelegate callback, string callback_data)
    {
      GDALWarpAppOptionsSetProgress(warpAppOptions.Handle, callback, IntPtr.Zero);
      return new Dataset(Check(GDALWarp(dest, IntPtr.Zero, object_list_count, poObjects.Pointer, warpAppOptions.Handle, IntPtr.Zero)));
    }

    /// <summary>
    /// Throws GDAL's last error for a null handle, as the bindings do
    /// </summary>
    internal static IntPtr Check(IntPtr handle)
    {
      if (handle == IntPtr.Zero)
        throw new ApplicationException(Marshal.PtrToStringAnsi(CPLGetLastErrorMsg()));
      return handle;
    }

    /// <summary>
    /// A NULL-terminated string list
    /// </summary>
    internal static string[] List(string[] items)
    {
      return items?.Concat(new string[] { null }).ToArray();
    }

    [DllImport("gdal")]
    private static extern void GDALAllRegister();

    [DllImport("gdal")]
    private static extern IntPtr GDALOpen(string fileName, Access access);

    [DllImport("gdal")]
    internal static extern void GDALClose(IntPtr dataset);

    [DllImport("gdal")]
    private static extern IntPtr GDALGetDriverByName(string name);

    [DllImport("gdal")]
    internal static extern IntPtr GDALCreateCopy(IntPtr driver, string fileName, IntPtr source, int strict, string[] options,
                                                 GDALProgressFuncDelegate progress, IntPtr progressData);

    [DllImport("gdal")]
    private static extern IntPtr GDALAutoCreateWarpedVRT(IntPtr source, string sourceWkt, string destWkt, ResampleAlg resampleAlg,
                                                         double maxError, IntPtr options);

    [DllImport("gdal")]
    internal static extern IntPtr GDALWarpAppOptionsNew(string[] argv, IntPtr binaryOptions);

    [DllImport("gdal")]
    internal static extern void GDALWarpAppOptionsFree(IntPtr options);

    [DllImport("gdal")]
    private static extern void GDALWarpAppOptionsSetProgress(IntPtr options, GDALProgressFuncDelegate progress, IntPtr progressData);

    [DllImport("gdal")]
    private static extern IntPtr GDALWarp(string dest, IntPtr destDataset, int sourceCount, IntPtr sources, IntPtr options, IntPtr usageError);

    [DllImport("gdal")]
    internal static extern IntPtr CPLGetLastErrorMsg();
  }
}

namespace OSGeo.OSR
{
  public class SpatialReference
  {
    private readonly IntPtr handle;

    public SpatialReference(string wkt)
    {
      handle = OSRNewSpatialReference(wkt);
    }

    public int ImportFromEPSG(int arg)
    {
      return OSRImportFromEPSG(handle, arg);
    }

    public int ExportToWkt(out string argout)
    {
      int err = OSRExportToWkt(handle, out IntPtr wkt);
      argout = Marshal.PtrToStringAnsi(wkt);
      VSIFree(wkt);
      return err;
    }

    [DllImport("gdal")]
    private static extern IntPtr OSRNewSpatialReference(string wkt);

    [DllImport("gdal")]
    private static extern int OSRImportFromEPSG(IntPtr srs, int epsg);

    [DllImport("gdal")]
    private static extern int OSRExportToWkt(IntPtr srs, out IntPtr wkt);

    [DllImport("gdal")]
    private static extern void VSIFree(IntPtr p);
  }
}
