using Microsoft.Win32;

namespace Dorlavo.ArcGIS.X
{
    /// <summary>
    /// Reads settings from the Windows registry (under Mono, from its registry files).
    /// </summary>
    internal static class registry
    {
        public static object GetSetting(RegistryHive hive, string key, string name, object defaultValue)
        {
            var found = false;
            return GetSetting(hive, key, name, defaultValue, ref found);
        }

        /// <summary>
        /// Returns the value name under key in hive, or defaultValue when the key or the value is
        /// absent; found tells whether it was there.
        /// </summary>
        public static object GetSetting(RegistryHive hive, string key, string name, object defaultValue, ref bool found)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            using (var subKey = baseKey.OpenSubKey(key))
            {
                var value = subKey == null ? null : subKey.GetValue(name);
                found = value != null;
                return found ? value : defaultValue;
            }
        }
    }
}
