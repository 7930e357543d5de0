/*
 * Tests DriverManager against a new temporary folder for each test. The constructor creates
 * drivers/ and bundle/, makes that folder current, clears the driver's registry key and builds the
 * driver spec from bundle/. Dispose undoes this. Bundle puts a file carrying a known version into
 * the bundle, and the tests check versions, install source, install and uninstall effects, and
 * service status.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Google.Hpe.Utils;
using Google.Play.Games.DriverUtils;
using Microsoft.Win32;
using Xunit;

namespace Google.Play.Games.DriverUtils.Tests
{
    /// <summary>
    ///     Each test runs in a new current folder holding drivers/ (Mono's System folder is empty) and
    ///     the services/ store of the stand-in, with the registry in a temporary folder. Needs stubs/
    ///     first on PATH.
    /// </summary>
    public class DriverManagerTests : IDisposable
    {
        /// <summary>
        /// Bundle copies the test assembly as the driver file, so this must equal that assembly's
        /// file version for the version asserts to pass.
        /// </summary>
        private static readonly Version BundledVersion = new Version(1, 2, 3, 4);

        private readonly string _startDir = Directory.GetCurrentDirectory();
        /// <summary>
        /// A random name gives each test its own folder, so files from one test never reach
        /// another.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly IDriverManager _manager = new DriverManager();
        private readonly Driver _driver;

        /// <summary>
        /// The static constructor runs before the first instance constructor, so the variable is
        /// set before the registry call at the end of setup.
        /// </summary>
        static DriverManagerTests()
        {
            // Mono reads this once, at its first registry access, for the HKLM store.
            Environment.SetEnvironmentVariable(
                "MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        public DriverManagerTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "drivers"));
            Directory.CreateDirectory(Path.Combine(_dir, "bundle"));
            // Relative paths such as "drivers" and "services" now resolve inside this test's
            // folder.
            Directory.SetCurrentDirectory(_dir);
            // The registry folder is shared by every test in the process, so the key left by an
            // earlier test is removed. Passing false means a missing key is not an error.
            RegistryUtils.DeleteSubKeyTree(Driver.GhaxmRegistryPath, false, RegistryHive.LocalMachine,
                RegistryView.Registry64);
            _driver = Driver.Ghaxm(Path.Combine(_dir, "bundle"));
        }

        public void Dispose()
        {
            // The previous folder is restored first, so later tests do not start inside a deleted
            // folder.
            Directory.SetCurrentDirectory(_startDir);
            Directory.Delete(_dir, true);
        }

        private void Bundle()
        {
            // File.Copy throws if the target already exists, which is why the version test deletes
            // its placeholder file before calling this.
            File.Copy(typeof(DriverManagerTests).Assembly.Location, _driver.SysFilePath);
        }

        private static int StoredSource()
        {
            // A missing key or value gives the default 0, so 0 means no source is stored. With
            // catchExceptions false, a read error fails the test.
            return (int)RegistryUtils.GetRegistryValue(Driver.GhaxmRegistryPath, Driver.GhaxmRegistrySourceKey, 0,
                RegistryHive.LocalMachine, RegistryView.Registry64, false);
        }

        [Fact]
        public void InstallableVersionIsTheBundledFileVersionElseZero()
        {
            // Version(0,0,0) has Revision -1 and is not equal to Version(0,0,0,0), so the exact
            // three-part zero is what gets checked.
            Assert.Equal(new Version(0, 0, 0), _manager.InstallableVersion(_driver));

            File.WriteAllText(_driver.SysFilePath, "not a PE file");
            Assert.Equal(new Version(0, 0, 0), _manager.InstallableVersion(_driver));

            File.Delete(_driver.SysFilePath);
            Bundle();
            Assert.Equal(BundledVersion, _manager.InstallableVersion(_driver));
        }

        [Fact]
        public void InstalledVersionIsZeroWithoutRegistryKey()
        {
            Assert.Equal(new Version(0, 0, 0), _manager.InstalledVersion(_driver));
        }

        [Fact]
        public void SetInstallSourceKeepsTheFirstSource()
        {
            _manager.SetInstallSource(_driver, IDriverManager.InstallSource.Fresh);
            // The second call, with Update, must not replace the Fresh source stored by the first.
            _manager.SetInstallSource(_driver, IDriverManager.InstallSource.Update);

            Assert.Equal((int)IDriverManager.InstallSource.Fresh, StoredSource());
        }

        [Fact]
        public void InstallCopiesCreatesStartsAndRecordsTheVersion()
        {
            // Nothing is bundled yet, so the install fails.
            Assert.False(_manager.Install(_driver));

            Bundle();
            Assert.True(_manager.Install(_driver));

            Assert.Equal(ServiceControllerStatus.Running, _manager.Status(_driver));
            Assert.True(File.Exists(Path.Combine("drivers", "GoogleHaxm.sys")));
            Assert.Equal(BundledVersion, _manager.InstalledVersion(_driver));
            Assert.Equal(BundledVersion, _manager.InstalledSysFileVersion(_driver));
            Assert.True(_manager.IsInstalled(_driver));
        }

        [Fact]
        public void InstallOverAnInstalledDriverKeepsItsSource()
        {
            Bundle();
            Assert.True(_manager.Install(_driver));
            _manager.SetInstallSource(_driver, IDriverManager.InstallSource.Bss);

            // Reinstalling over an installed driver keeps the stored Bss source rather than
            // resetting it.
            Assert.True(_manager.Install(_driver));

            Assert.Equal((int)IDriverManager.InstallSource.Bss, StoredSource());
        }

        [Fact]
        public void InstallRefusesAQuoteAndLeavesNoFile()
        {
            // Only the service name differs from the bundled driver, and it holds a double quote.
            var driver = new Driver("google\"haxm", Driver.GhaxmDisplayName, _driver.SysFilePath,
                Driver.GhaxmRegistryPath, Driver.GhaxmRegistryVersionKey, Driver.GhaxmRegistrySourceKey);
            Bundle();

            Assert.False(_manager.Install(driver));

            // The rejected name leaves drivers/ empty, so the check comes before any file is
            // copied.
            Assert.Empty(Directory.GetFiles("drivers"));
        }

        [Fact]
        public void UninstallRemovesServiceFileAndRegistryKey()
        {
            // Uninstalling when nothing is installed still reports success.
            Assert.True(_manager.Uninstall(_driver));

            Bundle();
            Assert.True(_manager.Install(_driver));
            Assert.True(_manager.Uninstall(_driver));

            Assert.Null(_manager.Status(_driver));
            Assert.False(_manager.IsInstalled(_driver));
            Assert.False(File.Exists(Path.Combine("drivers", "GoogleHaxm.sys")));
            // The default "none" tells a removed value apart from any stored version.
            Assert.Equal("none", RegistryUtils.GetRegistryValue(Driver.GhaxmRegistryPath,
                Driver.GhaxmRegistryVersionKey, "none", RegistryHive.LocalMachine, RegistryView.Registry64, false));

            // A service that exists but cannot be opened (access denied) is not "not installed".
            Directory.CreateDirectory(Path.Combine("services", Driver.GhaxmServiceName));
            // A folder named for the service exists, so the service is found but its status cannot
            // be read, and Uninstall lets the exception through.
            Assert.Throws<InvalidOperationException>(() => _manager.Uninstall(_driver));
        }

        [Fact]
        public void StatusAndStartFollowTheService()
        {
            // Status also takes a plain service name, and both Status and Start give null for a
            // service that does not exist.
            Assert.Null(_manager.Status(Driver.GhaxmServiceName));
            Assert.Null(_manager.Start(_driver));

            using (var sc = Process.Start(new ProcessStartInfo("sc", "create googlehaxm binpath= x")
                       { UseShellExecute = false }))
            {
                // Waiting for sc to exit makes sure the service entry exists before its status is
                // read.
                sc.WaitForExit();
            }

            Assert.Equal(ServiceControllerStatus.Stopped, _manager.Status(_driver));
            // Start returns Running rather than StartPending, so it returns only after the pending
            // start has passed.
            Assert.Equal(ServiceControllerStatus.Running, _manager.Start(_driver));
            Assert.Equal(ServiceControllerStatus.Running, _manager.Status(Driver.GhaxmServiceName));
        }
    }
}
