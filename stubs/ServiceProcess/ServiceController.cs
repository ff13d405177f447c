// Stand-in for System.ServiceProcess and the Windows service control manager, which these
// machines lack. Each installed service is a text file named after it in the folder SERVICES_DIR,
// holding its status and its start type, such as "Stopped auto" or "Stopped disabled".
using System;
using System.IO;
using System.Threading;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused,
    }

    public class TimeoutException : SystemException {
        public TimeoutException(string message) : base(message) {
        }
    }

    public class ServiceController {
        private readonly string name;
        private ServiceControllerStatus? status;

        public ServiceController(string name) {
            this.name = name;
        }

        public ServiceControllerStatus Status {
            get {
                if (status == null)
                    status = ReadStatus();
                return status.Value;
            }
        }

        public void Start() {
            if (Read()[1] == "disabled")
                throw new InvalidOperationException(string.Format("Cannot start service {0} on computer '.'.", name));
            // Writes Running at once, while a real start passes through StartPending first.
            Write(ServiceControllerStatus.Running);
        }

        public void Continue() {
            // Sets Running even on a stopped service, whereas the library throws
            // InvalidOperationException there.
            Write(ServiceControllerStatus.Running);
        }

        public void Close() {
            status = null;
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) {
            var deadline = DateTime.UtcNow + timeout;
            // Polls the file but leaves the cached Status stale, unlike the library, which
            // refreshes Status while waiting.
            while (ReadStatus() != desiredStatus) {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException(string.Format("Service {0} did not reach {1} in time.", name, desiredStatus));
                Thread.Sleep(100);
            }
        }

        private string FilePath() {
            return Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR"), name);
        }

        private string[] Read() {
            if (!File.Exists(FilePath()))
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", name));
            return File.ReadAllText(FilePath()).Split((char[]) null, StringSplitOptions.RemoveEmptyEntries);
        }

        private ServiceControllerStatus ReadStatus() {
            return (ServiceControllerStatus) Enum.Parse(typeof(ServiceControllerStatus), Read()[0]);
        }

        private void Write(ServiceControllerStatus newStatus) {
            var startType = Read()[1];
            File.WriteAllText(FilePath(), newStatus + " " + startType + "\n");
        }
    }
}
