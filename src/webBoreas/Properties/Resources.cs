using System.Drawing;

namespace webBoreas.Properties
{
    /// <summary>
    /// Значки точек карты, встроенные в сборку как PNG (Resources/*.png)
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap Origin => Load("Origin");
        internal static Bitmap Target => Load("Target");
        internal static Bitmap boat => Load("boat");

        private static Bitmap Load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("webBoreas.Resources." + name + ".png"));
        }
    }
}
