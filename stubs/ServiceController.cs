// Stand-in for System.ServiceProcess.ServiceController, the service manager of a target machine;
// the package throws PlatformNotSupportedException off Windows. Each request is written as one
// line naming the request, the service and the machine.
using System;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private readonly string name;
        private readonly string machineName;

        public ServiceController(string name, string machineName)
        {
            this.name = name;
            this.machineName = machineName;
        }

        /// <summary>
        /// True, as for a running service.
        /// </summary>
        public bool CanStop
        {
            get { return true; }
        }

        public void Stop()
        {
            Console.WriteLine("Stop service " + name + " on " + machineName);
        }

        public void Start()
        {
            Console.WriteLine("Start service " + name + " on " + machineName);
        }

        public void Dispose()
        {
        }
    }
}
