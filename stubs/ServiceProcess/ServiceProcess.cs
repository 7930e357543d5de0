// Stand-in for the Windows service manager's System.ServiceProcess types, with only what src/ calls.
// Its store is the folder "services" in the current folder: one file per service, holding its status.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private readonly string _path;

        public ServiceController(string name)
        {
            _path = Path.Combine("services", name);
        }

        /// <summary>
        ///     Throws InvalidOperationException, as Windows does, holding the Win32 error 1060 when the service
        ///     does not exist and 5 (access denied) when its entry cannot be read. A start stays pending for
        ///     100 ms after Start, as a driver takes a moment to load.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(_path) && !Directory.Exists(_path))
                {
                    throw new InvalidOperationException(
                        $"Service {Path.GetFileName(_path)} was not found.", new Win32Exception(1060));
                }

                ServiceControllerStatus status;
                try
                {
                    status = (ServiceControllerStatus)Enum.Parse(
                        typeof(ServiceControllerStatus), File.ReadAllText(_path).Trim());
                }
                catch (UnauthorizedAccessException)
                {
                    throw new InvalidOperationException(
                        $"Cannot open service {Path.GetFileName(_path)}.", new Win32Exception(5));
                }

                return status == ServiceControllerStatus.StartPending &&
                       File.GetLastWriteTimeUtc(_path) < DateTime.UtcNow.AddMilliseconds(-100)
                    ? ServiceControllerStatus.Running
                    : status;
            }
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Running)
            {
                File.WriteAllText(_path, ServiceControllerStatus.StartPending.ToString());
            }
        }

        /// <summary>
        ///     Polls the status until it is the given one, or throws TimeoutException once the timeout passes.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"Service {Path.GetFileName(_path)} did not reach {desiredStatus}.");
                }

                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
        }
    }

    public class ServiceInstaller : Installer
    {
        public string ServiceName { get; set; }

        /// <summary>
        ///     Removes the service from the store.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            File.Delete(Path.Combine("services", ServiceName));
        }
    }
}
