// Stand-in for System.ServiceProcess (ServiceController, ServiceControllerStatus, ServiceStartMode, TimeoutException): the Windows service
// control manager, which these machines lack (Mono's ServiceController throws NotImplementedException). It keeps the
// services installed on this machine and their states; Start and Stop change a service's state at once.
// The installed services are read from the file that appSettings "ServicesFile" names, beside the program: one service a
// line, "<name> <start mode>" (lines starting with # are comments); each is stopped until started.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4,
    }

    public enum ServiceStartMode
    {
        Automatic = 2,
        Manual = 3,
        Disabled = 4,
    }

    public class ServiceController
    {
        private static readonly List<ServiceController> s_installed = ReadInstalled(ConfigurationManager.AppSettings["ServicesFile"]);

        private static List<ServiceController> ReadInstalled(string file)
        {
            var installed = new List<ServiceController>();
            if (string.IsNullOrEmpty(file) || !File.Exists(file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file))) return installed;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0 || fields[0].StartsWith("#")) continue;
                var startType = (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), fields[1], true);
                installed.Add(new ServiceController { ServiceName = fields[0], DisplayName = fields[0], StartType = startType, Status = ServiceControllerStatus.Stopped });
            }
            return installed;
        }

        public string ServiceName { get; private set; }
        public string DisplayName { get; private set; }
        public ServiceStartMode StartType { get; private set; }
        public ServiceControllerStatus Status { get; private set; }
        public bool CanStop => Status == ServiceControllerStatus.Running;

        /// <summary>What installing a service does on Windows (sc create): the service is known, stopped, with its start mode.</summary>
        public static ServiceController Install(string serviceName, string displayName, ServiceStartMode startType)
        {
            lock (s_installed)
            {
                s_installed.RemoveAll(s => s.ServiceName == serviceName);
                var service = new ServiceController { ServiceName = serviceName, DisplayName = displayName, StartType = startType, Status = ServiceControllerStatus.Stopped };
                s_installed.Add(service);
                return service;
            }
        }

        public static ServiceController[] GetServices()
        {
            lock (s_installed) return s_installed.ToArray();
        }

        public void Start()
        {
            if (StartType == ServiceStartMode.Disabled) throw new InvalidOperationException("Cannot start service " + ServiceName + ": it is disabled.");
            Status = ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            if (!CanStop) throw new InvalidOperationException("Cannot stop service " + ServiceName + ".");
            Status = ServiceControllerStatus.Stopped;
        }

        /// <summary>
        /// Does nothing in this stub, unlike .NET, where Refresh reloads the status from the
        /// service control manager.
        /// </summary>
        public void Refresh()
        {
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            // Throws at once when the status differs, unlike .NET, which polls until the timeout
            // runs out.
            if (Status != desiredStatus) throw new TimeoutException("Time out has expired and the operation has not been completed.");
        }
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }
}
