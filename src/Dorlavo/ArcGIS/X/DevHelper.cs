using Dorlavo.ArcGIS.Library;
using Microsoft.Win32;

namespace Dorlavo.ArcGIS.X
{
    /// <summary>
    /// Looks up the installed ArcGIS products in the registry.
    /// </summary>
    internal static class DevHelper
    {
        /// <summary>
        /// Splits the product's RealVersion (such as 10.8.1) into its numbers. When the product is
        /// not installed, the numbers stay as they were and the result is false.
        /// </summary>
        public static bool GetInstalledVersion(ArcGisProductType product, ref int major, ref int minor, ref int release)
        {
            var version = registry.GetSetting(RegistryHive.LocalMachine, @"SOFTWARE\ESRI\" + product, "RealVersion", string.Empty) as string;
            var parts = (version ?? string.Empty).Split('.');
            int number;
            if (!int.TryParse(parts[0], out number)) return false;
            major = number;
            minor = parts.Length > 1 && int.TryParse(parts[1], out number) ? number : 0;
            release = parts.Length > 2 && int.TryParse(parts[2], out number) ? number : 0;
            return true;
        }

        public static bool IsDesktopEnabled()
        {
            int major = 0, minor = 0, release = 0;
            return GetInstalledVersion(ArcGisProductType.Desktop, ref major, ref minor, ref release);
        }
    }
}
