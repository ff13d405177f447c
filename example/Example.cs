/*
 * Takes a ServiceType name from the first argument and starts that service if it is stopped,
 * allowing five seconds for it to reach Running, then prints whether it is stopped or running.
 */
using System;
using System.ServiceProcess;

namespace DsServiceController {
    internal class Example {
        private static void Main(string[] args) {
            var type = (ServiceType) Enum.Parse(typeof(ServiceType), args[0]);
            var services = new ServiceController();
            if (services.IsStopped(type)) {
                services.Start(type);
                services.WaitForStatus(type, ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
            }
            Console.WriteLine("{0} is {1}", type, services.IsStopped(type) ? "stopped" : "running");
        }
    }
}
