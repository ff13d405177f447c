/*
 * Starts, resumes and queries Windows services chosen by ServiceType. Start does not touch the
 * service directly: it relaunches this program's own executable, hidden, with the service name as
 * argument, and that child's Main calls StartService. StartService starts a stopped service or
 * continues a paused one; on a disabled-style failure it sets the service to automatic startup
 * through sc and retries. Each method opens its own library ServiceController and closes it in
 * finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace DsServiceController {
    public enum ServiceType {
        Audio,
        TaskScheduler,
    }

    public class ServiceController : ISystemServices {
        public void Start(ServiceType serviceType) {
            using (var process = new Process {StartInfo = CreateProcessStartInfo(serviceType)})
                try {
                    process.Start();
                    // Waits at most 4000 ms; if the child takes longer, Start returns while it
                    // keeps running.
                    process.WaitForExit(4 * 1000);
                }
                catch (System.ComponentModel.Win32Exception) {
                }
        }

        private static ProcessStartInfo CreateProcessStartInfo(ServiceType serviceType) {
            // The argument is the mapped service name, for example Audio gives AudioSrv, which
            // Main hands to StartService.
            return new ProcessStartInfo {
                Arguments = GetName(serviceType),
                FileName = Path.Combine(Application.StartupPath, "DsServiceController.exe"),
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
        }

        internal void StartService(string serviceName) {
            var serviceController = new System.ServiceProcess.ServiceController(serviceName);
            try {
                // Running, StartPending and other states fall through without action.
                switch (serviceController.Status) {
                    case ServiceControllerStatus.Stopped:
                        serviceController.Start();
                        break;
                    case ServiceControllerStatus.Paused:
                        serviceController.Continue();
                        break;
                }
            }
            catch (System.InvalidOperationException ex) {
                // Matched by message text, so only this substring triggers enable-and-retry; other
                // InvalidOperationExceptions are swallowed.
                if (IsServiceDisabled(ex)) {
                    EnableService(serviceName);
                    // Exceptions from this retry are not caught here; they leave the method after
                    // Close runs.
                    if (serviceController.Status == ServiceControllerStatus.Paused)
                        serviceController.Continue();
                    else
                        serviceController.Start();
                }
            }
            finally {
                serviceController.Close();
            }
        }

        private static bool IsServiceDisabled(System.InvalidOperationException ex) {
            return ex.Message.Contains("Cannot start service");
        }

        private static void EnableService(string serviceName) {
            // The name is wrapped in double quotes on the sc command line, so a name containing a
            // quote is refused.
            if (serviceName == null || serviceName.IndexOf('"') >= 0)
                return;

            var startInfo = new ProcessStartInfo {
                Arguments = string.Format("config \"{0}\" start= auto", serviceName),
                FileName = "sc",
                CreateNoWindow = true,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            // Waits up to 2000 ms; the caller retries whether or not sc finished.
            using (var process = Process.Start(startInfo))
                process.WaitForExit(2000);
        }

        public bool IsStopped(ServiceType serviceType) {
            var serviceController = new System.ServiceProcess.ServiceController(GetName(serviceType));
            try {
                // Every state other than Running counts as stopped, including StartPending and
                // Paused.
                return serviceController.Status != ServiceControllerStatus.Running;
            }
            catch (System.InvalidOperationException) {
                // Status throws when the service cannot be queried, for example if it does not
                // exist; that is reported as stopped.
                return true;
            }
            finally {
                serviceController.Close();
            }
        }

        private static string GetName(ServiceType serviceType) {
            switch (serviceType) {
                case ServiceType.Audio:
                    return "AudioSrv";
                case ServiceType.TaskScheduler:
                    return "Schedule";
                default:
                    // Reached only by values outside the two named members, such as a cast
                    // integer.
                    throw new Exception("Unsupported Service");
            }
        }

        public void WaitForStatus(ServiceType type, ServiceControllerStatus status, TimeSpan timeOut) {
            var serviceController = new System.ServiceProcess.ServiceController(GetName(type));
            try {
                // Blocks until the status matches or timeOut elapses; on timeout the library
                // throws, and that propagates after Close.
                serviceController.WaitForStatus(status, timeOut);
            }
            finally {
                serviceController.Close();
            }
        }
    }
}
