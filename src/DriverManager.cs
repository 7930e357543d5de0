/*
 * Installs, removes, starts and queries a kernel driver described by a Driver, using the service
 * control manager, the sc tool and the 64-bit HKEY_LOCAL_MACHINE registry view. Install checks the
 * source file, saves the current install source, removes any existing service, copies the .sys
 * into the system drivers folder, registers it with sc create, starts it, and then records the
 * file version and the saved install source. Uninstall removes the service, the installed .sys and
 * the driver's registry key. Status turns a missing service into null, and version lookups fall
 * back to 0.0.0 when nothing can be parsed.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Microsoft.Win32;

namespace Google.Play.Games.DriverUtils
{
    public partial class DriverManager : IDriverManager
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        // Win32 ERROR_SERVICE_DOES_NOT_EXIST, held by ServiceController's exception for an unknown service.
        private const int ErrorServiceDoesNotExist = 1060;

        /// <summary>
        /// Returns false at the first step that fails, except that a driver which does not reach
        /// Running is only logged and the install still goes on to record its version.
        /// </summary>
        public bool Install(Driver driver)
        {
            if (!File.Exists(driver.SysFilePath))
            {
                _log.Warn($"Driver file does not exist at {driver.SysFilePath}");
                return false;
            }

            var source = GetInstallSource(driver);

            // Uninstall returns true when no service exists, so this stops only when an existing
            // service could not be removed.
            if (!Uninstall(driver))
            {
                _log.Warn($"Unable to uninstall current driver: {driver.ServiceName} version:",
                    $"{InstalledVersion(driver)}");
                return false;
            }

            // These three values are wrapped in double quotes in the sc arguments, and a quote
            // inside one would end that argument early. SysFilePath is not checked because it is
            // not passed to sc.
            if (ContainsQuote(driver.ServiceName) || ContainsQuote(driver.InstalledSysFilePath) ||
                ContainsQuote(driver.DisplayName))
            {
                _log.Warn("Driver service arguments contain invalid characters");
                return false;
            }

            _log.Info($"Copying {driver.SysFilePath} to {driver.InstalledSysFilePath}");
            try
            {
                // Overwrite is on, so a file left in the drivers folder is replaced.
                File.Copy(driver.SysFilePath, driver.InstalledSysFilePath, true);
            }
            catch (Exception e)
            {
                _log.Error($"Driver file copy failed: {e}");
                return false;
            }

            using (var p = new Process())
            {
                p.StartInfo.FileName = "sc";
                // In sc syntax the equals sign belongs to the option name and the value follows
                // after a space. The service is created as a kernel driver that loads at system
                // start.
                p.StartInfo.Arguments =
                    $"create \"{driver.ServiceName}\" binpath= \"{driver.InstalledSysFilePath}\" type= kernel start= system displayName= \"{driver.DisplayName}\"";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;

                _log.Info($"Calling sc {p.StartInfo.Arguments}");
                try
                {
                    if (p.Start())
                    {
                        // Standard error is read on its own task, so that neither pipe can fill and
                        // block sc while the other is read. Both are read before waiting.
                        var stderr = p.StandardError.ReadToEndAsync();
                        _log.Info(p.StandardOutput.ReadToEnd());
                        _log.Info(stderr.Result);
                        p.WaitForExit();

                        // A nonzero exit code from sc means the service was not created, so
                        // nothing is started or recorded.
                        if (p.ExitCode != 0)
                        {
                            _log.Warn($"sc create failed with code {p.ExitCode}");
                            return false;
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Error($"Exception while calling sc create: {e}");
                    return false;
                }
            }

            // Start returns null on any exception, so a null here is logged as a failed start as
            // well.
            var status = Start(driver);
            if (status == ServiceControllerStatus.Running)
            {
                _log.Info($"{driver.ServiceName} started successfully.");
            }
            else
            {
                _log.Warn($"Failed to start {driver.ServiceName}. Status: {status}");
            }

            // Records the version of the source file, which is 0.0.0 when its version cannot be
            // read.
            var version = InstallableVersion(driver);
            if (!SetInstalledVersion(driver, version))
            {
                _log.Warn("Failed to set driver registry version");
                return false;
            }

            SetInstallSource(driver, source);

            return true;
        }

        private static bool ContainsQuote(string value)
        {
            // A null value counts as having no quote.
            return value != null && value.IndexOf('"') >= 0;
        }

        /// <summary>
        /// Success is judged by querying the status again afterwards, not by the ServiceInstaller
        /// call itself.
        /// </summary>
        public bool Uninstall(Driver driver)
        {
            // A null status means the service does not exist, so the call succeeds with nothing to do.
            var status = Status(driver);
            if (!status.HasValue)
            {
                _log.Warn($"{driver.ServiceName} is not installed.");
                return true;
            }

            _log.Info($"Uninstalling {driver.ServiceName}. Status: {status}.");

            var installer = new ServiceInstaller
            {
                Context = new InstallContext(),
                ServiceName = driver.ServiceName
            };

            installer.Uninstall(null);

            status = Status(driver);
            if (status.HasValue)
            {
                _log.Warn($"{driver.ServiceName} was not uninstalled. Status: {status}.");
                return false;
            }
            else
            {
                _log.Info($"{driver.ServiceName} successfully uninstalled.");
            }

            try
            {
                _log.Info($"Deleting {driver.InstalledSysFilePath}");
                File.Delete(driver.InstalledSysFilePath);
                _log.Info($"Successfully deleted {driver.InstalledSysFilePath}");
            }
            catch (Exception e)
            {
                _log.Error($"Failed. Unable to delete sys file due to exception: {e}");
                return false;
            }

            // If the registry values fail to be deleted due to the key already being gone, then we are happy
            // with that because the key being absent is the expected state.
            RegistryUtils.DeleteSubKeyTree(driver.RegistryPath, false, RegistryHive.LocalMachine,
                RegistryView.Registry64);

            return true;
        }

        /// <summary>
        /// Only "service not found" turns into null. Any other failure, such as a denied lookup, is
        /// thrown to the caller.
        /// </summary>
        public ServiceControllerStatus? Status(string serviceName)
        {
            try
            {
                // Opening the controller does not look up the service; reading Status does, and
                // for an unknown service that read throws InvalidOperationException wrapping a
                // Win32Exception.
                using (var sc = new ServiceController(serviceName))
                {
                    return sc.Status;
                }
            }
            catch (InvalidOperationException e) when (
                (e.InnerException as Win32Exception)?.NativeErrorCode == ErrorServiceDoesNotExist)
            {
                return null;
            }
        }

        public ServiceControllerStatus? Status(Driver driver)
        {
            return Status(driver.ServiceName);
        }

        public bool IsInstalled(Driver driver)
        {
            return Status(driver).HasValue;
        }

        public ServiceControllerStatus? Start(Driver driver)
        {
            try
            {
                using (var sc = new ServiceController(driver.ServiceName))
                {
                    sc.Start();
                    // A start may still be pending right after Start. Wait for Running, up to the
                    // 30 seconds that the service manager allows a start; a timeout returns null.
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    return sc.Status;
                }
            }
            catch
            {
                return null;
            }
        }

        private static Version FileVersion(string sysFilePath)
        {
            if (!File.Exists(sysFilePath))
            {
                _log.Warn($"Driver file does not exist at {sysFilePath}");
                return new Version(0, 0, 0);
            }

            var version = FileVersionInfo.GetVersionInfo(sysFilePath);
            if (!Version.TryParse(version.FileVersion, out var parsedVersion))
            {
                _log.Warn($"Failed to parse driver file version {version.FileVersion}");
                return new Version(0, 0, 0);
            }

            return parsedVersion;
        }

        public Version InstallableVersion(Driver driver)
        {
            return FileVersion(driver.SysFilePath);
        }

        /// <summary>
        /// When the value is absent, the default "0.0.0" is returned, so a missing registry entry
        /// and a failed parse give the same 0.0.0.
        /// </summary>
        public Version InstalledVersion(Driver driver)
        {
            // Note it's important to use RegistryView.Registry64 here.  By default, .Net apps targeting
            // x86 (32-bit x86 builds) will transparently map registry writes to
            // `HKLM\SOFTWARE\WOW6432Node\Google\GHAXM`.
            var installedVersion = (string)RegistryUtils.GetRegistryValue(
                driver.RegistryPath,
                driver.RegistryVersionKey, "0.0.0", RegistryHive.LocalMachine, RegistryView.Registry64, true);
            if (!Version.TryParse(installedVersion, out var parsedVersion))
            {
                _log.Warn($"Failed to parse driver registry version {installedVersion}");
                return new Version(0, 0, 0);
            }

            return parsedVersion;
        }

        private bool SetInstalledVersion(Driver driver, Version version)
        {
            // Note it's important to use RegistryView.Registry64 here.  By default, .Net apps targeting
            // x86 (32-bit x86 builds) will transparently map registry writes to
            // `HKLM\SOFTWARE\WOW6432Node\Google\GHAXM`.
            return RegistryUtils.SetRegistryValue(
                driver.RegistryPath,
                driver.RegistryVersionKey,
                version.ToString(),
                RegistryValueKind.String,
                RegistryHive.LocalMachine,
                RegistryView.Registry64);
        }

        /// <summary>
        /// Reads the .sys file actually present in the system drivers folder, which can differ from
        /// the version recorded in the registry.
        /// </summary>
        public Version InstalledSysFileVersion(Driver driver)
        {
            var systemDir = Environment.SystemDirectory;
            var installedSysFile = Path.Combine(systemDir, "drivers", driver.SysFileName);
            return FileVersion(installedSysFile);
        }

        private IDriverManager.InstallSource GetInstallSource(Driver driver)
        {
            // A missing value, or one that is not an integer, becomes 0, which is Unspecified. The
            // cast to the enum is unchecked, so other stored numbers pass through unchanged.
            return (IDriverManager.InstallSource)(RegistryUtils.GetRegistryValue(
                driver.RegistryPath,
                driver.RegistrySourceKey, 0, RegistryHive.LocalMachine, RegistryView.Registry64, true) as int?).GetValueOrDefault();
        }

        /// <summary>
        /// Writes the source only once: if any source other than Unspecified is stored, it is kept.
        /// The value is stored as a DWORD, matching the integer read in GetInstallSource.
        /// </summary>
        public void SetInstallSource(Driver driver, IDriverManager.InstallSource source)
        {
            if (GetInstallSource(driver) != IDriverManager.InstallSource.Unspecified)
            {
                _log.Warn("Skipping registry install source because already set");
                return;
            }

            if (!RegistryUtils.SetRegistryValue(
                    driver.RegistryPath,
                    driver.RegistrySourceKey,
                    (int)source,
                    RegistryValueKind.DWord,
                    RegistryHive.LocalMachine,
                    RegistryView.Registry64))
            {
                _log.Warn("Failed to set install source");
            }
        }
    }
}
