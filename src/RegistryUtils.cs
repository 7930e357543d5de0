using System;
using Google.Play.Games.Logging;
using Microsoft.Win32;

namespace Google.Hpe.Utils
{
    /// <summary>
    ///     Reads, writes and deletes registry values under a base key opened in the given view.
    /// </summary>
    public static class RegistryUtils
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        ///     The value [valueName] of [keyPath], or [defaultValue] when the key or the value is missing.
        ///     With [catchExceptions], an exception is logged and gives [defaultValue].
        /// </summary>
        public static object GetRegistryValue(
            string keyPath,
            string valueName,
            object defaultValue,
            RegistryHive hive,
            RegistryView view,
            bool catchExceptions)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var key = baseKey.OpenSubKey(keyPath))
                {
                    return key == null ? defaultValue : key.GetValue(valueName, defaultValue);
                }
            }
            catch (Exception e) when (catchExceptions)
            {
                _log.Error($"Failed to read registry value {keyPath}\\{valueName}: {e}");
                return defaultValue;
            }
        }

        /// <summary>
        ///     Writes [value] as [valueName] of [keyPath], creating the key as needed. False when it fails.
        /// </summary>
        public static bool SetRegistryValue(
            string keyPath,
            string valueName,
            object value,
            RegistryValueKind valueKind,
            RegistryHive hive,
            RegistryView view)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var key = baseKey.CreateSubKey(keyPath))
                {
                    key.SetValue(valueName, value, valueKind);
                    return true;
                }
            }
            catch (Exception e)
            {
                _log.Error($"Failed to write registry value {keyPath}\\{valueName}: {e}");
                return false;
            }
        }

        /// <summary>
        ///     Deletes [keyPath] with all its subkeys and values.
        /// </summary>
        public static void DeleteSubKeyTree(
            string keyPath,
            bool throwOnMissingSubKey,
            RegistryHive hive,
            RegistryView view)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            {
                baseKey.DeleteSubKeyTree(keyPath, throwOnMissingSubKey);
            }
        }
    }
}
