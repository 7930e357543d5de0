/*
 * Holds the fixed description of one kernel driver: its service and display names, where its .sys
 * file sits now and where it goes under the system drivers folder, and the registry key and value
 * names that record its version and install source. The constructor works out the file name and
 * installed path from the source path. Ghaxm builds the instance for the GHAXM constants from a
 * directory.
 */
using System;
using System.IO;
using Google.Hpe.Utils;

namespace Google.Play.Games.DriverUtils
{
    /// <summary>
    ///     Driver specification for a GHAXM driver.
    /// </summary>
    public class Driver
    {
        public const string GhaxmServiceName = "googlehaxm";
        public const string GhaxmDisplayName = "GHAXM";
        public const string GhaxmDriverFileName = "GoogleHaxm.sys";
        /// <summary>
        /// Relative key path; DriverManager opens it under HKEY_LOCAL_MACHINE in the 64-bit
        /// registry view.
        /// </summary>
        public const string GhaxmRegistryPath = @"Software\Google\GHAXM";

        public const string GhaxmRegistryVersionKey = "version";
        public const string GhaxmRegistrySourceKey = "source";

        public string ServiceName { get; }
        public string DisplayName { get; }
        public string SysFileName { get; }

        // eg. C:\Path\To\GoogleHaxm.sys
        public string SysFilePath { get; }

        // eg. C:\Windows\System32\drivers\GoogleHaxm.sys
        public string InstalledSysFilePath { get; }
        public string RegistryPath { get; }
        public string RegistryVersionKey { get; }
        public string RegistrySourceKey { get; }

        public Driver(
            string serviceName,
            string displayName,
            string sysFilePath,
            string registryPath,
            string registryVersionKey,
            string registrySourceKey)
        {
            // The installed path keeps only the file name of the source, e.g.
            // C:\Path\To\GoogleHaxm.sys gives SysFileName GoogleHaxm.sys and InstalledSysFilePath
            // <System folder>\drivers\GoogleHaxm.sys.
            SysFilePath = Require.NotNull(sysFilePath);
            SysFileName = Require.NotNull(Path.GetFileName(sysFilePath));
            InstalledSysFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "drivers",
                SysFileName);

            ServiceName = Require.NotNull(serviceName);
            DisplayName = Require.NotNull(displayName);
            RegistryPath = Require.NotNull(registryPath);
            RegistryVersionKey = Require.NotNull(registryVersionKey);
            RegistrySourceKey = Require.NotNull(registrySourceKey);
        }

        /// <summary>
        /// Only the directory varies: it is joined with GoogleHaxm.sys, and every other argument is
        /// one of the Ghaxm constants above.
        /// </summary>
        public static Driver Ghaxm(string driverDir)
        {
            return new Driver(
                GhaxmServiceName,
                GhaxmDisplayName,
                Path.Combine(driverDir, GhaxmDriverFileName),
                GhaxmRegistryPath,
                GhaxmRegistryVersionKey,
                GhaxmRegistrySourceKey);
        }
    }
}
