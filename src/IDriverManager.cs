using System;
using System.ServiceProcess;

namespace Google.Play.Games.DriverUtils
{
    public interface IDriverManager
    {
        public enum InstallSource
        {
            /// <summary>
            /// Must remain 0. A missing registry value reads as 0, and SetInstallSource treats 0 as
            /// "not yet set".
            /// </summary>
            Unspecified = 0,

            /// <summary>Fresh install, we didn't deactivate a pre-existing driver.</summary>
            Fresh,

            /// <summary>Update of existing driver</summary>
            Update,

            /// <summary>
            /// Update of existing driver as part of a third-party setup. We may need to restart the machine afterwards.
            /// </summary>
            Bss,

            /// <summary>
            /// Driver install source unknown. We won't alter the registry.
            /// </summary>
            Unknown
        }

        /// <summary>
        ///     Install the driver described by [driver].
        ///     This function has no idea what the state of the machine was prior to it being called. It's up to
        ///     the caller to validate system state prio to calling.
        ///     Eg. If, say, an HPE driver is already installed, calling [Install] will remove that driver.
        ///     This function:
        ///     -Uninstalls the existing driver, if any
        ///     -Creates the renamed driver file in drivers/
        ///     -Calls sc with the appropriate create parameters
        ///     -Starts the driver
        ///     -Records the driver version and install source in the registry
        /// </summary>
        bool Install(Driver driver);

        /// <summary>
        ///     Uninstall the driver described by [driver].
        ///     This function:
        ///     -Stops and removes the driver service
        ///     -Deletes the renamed driver file in drivers/
        ///     -Removes the driver registry key
        /// </summary>
        bool Uninstall(Driver driver);

        /// <summary>
        ///     Get the status of the driver with the given [serviceName], or null if it is not installed.
        /// </summary>
        ServiceControllerStatus? Status(string serviceName);

        /// <summary>
        ///     Get the status of the driver described by [driver], or null if it is not installed.
        /// </summary>
        ServiceControllerStatus? Status(Driver driver);

        /// <summary>
        ///     Start the driver described by [driver], and return its status, or null of it is not
        ///     installed.
        /// </summary>
        ServiceControllerStatus? Start(Driver driver);

        /// <summary>
        ///     Returns whether the driver described by [driver] is currently installed.
        /// </summary>
        bool IsInstalled(Driver driver);

        /// <summary>
        ///     Get the version of the driver described by [driver] of the bundled driver file.
        /// </summary>
        Version InstallableVersion(Driver driver);

        /// <summary>
        ///     Get the version of the currently installed driver described by [driver]. Returns `0.0.0`
        ///     if the driver is not installed, or no version string can be found.
        /// </summary>
        Version InstalledVersion(Driver driver);

        /// <summary>
        /// Reads the version resource of the file in the drivers folder. Returns 0.0.0 if that file
        /// is missing or its version does not parse.
        /// </summary>
        Version InstalledSysFileVersion(Driver driver);

        /// <summary>
        /// Only writes when the stored source is Unspecified. A registry write that fails is
        /// logged, not reported to the caller.
        /// </summary>
        void SetInstallSource(Driver driver, InstallSource source);
    }
}
