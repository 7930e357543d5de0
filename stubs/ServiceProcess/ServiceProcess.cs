// Stand-in for the Windows service manager's System.ServiceProcess types, with only what src/ calls.
// Its store is the folder "services" in the current folder: one file per service, holding its status.
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;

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
        ///     Throws InvalidOperationException when the service does not exist, as Windows does.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(_path))
                {
                    throw new InvalidOperationException($"Service {Path.GetFileName(_path)} was not found.");
                }

                return (ServiceControllerStatus)Enum.Parse(
                    typeof(ServiceControllerStatus), File.ReadAllText(_path).Trim());
            }
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Running)
            {
                File.WriteAllText(_path, ServiceControllerStatus.Running.ToString());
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
