/*
 * Runs each driver manager operation once on the driver bundled in the folder named by the first
 * argument, printing every result to the console. It reports the installable version, installs,
 * then prints status, installed state and both installed versions. Finally it records the install
 * source as Fresh and uninstalls.
 */
using System;
using Google.Play.Games.DriverUtils;

namespace Google.Play.Games.DriverUtils.Example
{
    /// <summary>
    ///     Installs and uninstalls the driver bundled in the folder given as the first argument.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // With no command-line argument, args[0] throws IndexOutOfRangeException before any
            // driver work starts.
            var driver = Driver.Ghaxm(args[0]);
            IDriverManager manager = new DriverManager();

            Console.WriteLine($"InstallableVersion: {manager.InstallableVersion(driver)}");
            Console.WriteLine($"Install: {manager.Install(driver)}");
            Console.WriteLine($"Status: {manager.Status(driver)}");
            Console.WriteLine($"IsInstalled: {manager.IsInstalled(driver)}");
            Console.WriteLine($"InstalledVersion: {manager.InstalledVersion(driver)}");
            Console.WriteLine($"InstalledSysFileVersion: {manager.InstalledSysFileVersion(driver)}");
            manager.SetInstallSource(driver, IDriverManager.InstallSource.Fresh);
            Console.WriteLine($"Uninstall: {manager.Uninstall(driver)}");
            Console.WriteLine($"IsInstalled: {manager.IsInstalled(driver)}");
        }
    }
}
