/*
 * Checks the file paths and service name that Driver.Ghaxm derives from a bundle folder, and that
 * a null first argument is rejected.
 */
using System;
using System.IO;
using Google.Play.Games.DriverUtils;
using Xunit;

namespace Google.Play.Games.DriverUtils.Tests
{
    public class DriverTests
    {
        [Fact]
        public void GhaxmSpecNamesTheBundledAndInstalledFiles()
        {
            // The folder need not exist, because only the derived strings are compared.
            var dir = Path.Combine("app", "bundle");
            var driver = Driver.Ghaxm(dir);

            Assert.Equal(Path.Combine(dir, "GoogleHaxm.sys"), driver.SysFilePath);
            Assert.Equal("GoogleHaxm.sys", driver.SysFileName);
            // The installed path lies under the System folder's drivers, whatever the bundle
            // folder is.
            Assert.Equal(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "GoogleHaxm.sys"),
                driver.InstalledSysFilePath);
            Assert.Equal("googlehaxm", driver.ServiceName);
            Assert.Throws<ArgumentNullException>(() => new Driver(null, "d", "f.sys", "r", "v", "s"));
        }
    }
}
