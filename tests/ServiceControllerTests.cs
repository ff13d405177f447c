/*
 * Runs xUnit tests against service state kept as files, such as "Stopped auto", in a fresh
 * temporary folder named by SERVICES_DIR. Some tests launch the built DsServiceController.exe or
 * Example.exe under mono with the stubs folder first on PATH, then check the exit code, the output
 * and the file left behind; others call ServiceController directly. A null state means no file,
 * which covers a service that is not installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using Xunit;

namespace DsServiceController {
    public class ServiceControllerTests : IDisposable {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder.
        /// </summary>
        private readonly string servicesDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ServiceControllerTests() {
            Directory.CreateDirectory(servicesDir);
            // The ProcessStartInfo in Run copies this process's environment, so child processes
            // see this folder too.
            Environment.SetEnvironmentVariable("SERVICES_DIR", servicesDir);
        }

        public void Dispose() {
            Directory.Delete(servicesDir, true);
        }

        /// <summary>
        /// A stopped, paused or disabled AudioSrv must end as "Running auto", which includes
        /// changing the start type. A running one is left as it is. A missing one stays missing,
        /// while the helper must still exit 0.
        /// </summary>
        [Theory]
        [InlineData("Stopped auto", "Running auto")]
        [InlineData("Paused auto", "Running auto")]
        [InlineData("Stopped disabled", "Running auto")]
        [InlineData("Running disabled", "Running disabled")]
        [InlineData(null, null)]
        public void HelperStartsService(string before, string after) {
            Write("AudioSrv", before);
            Run("DsServiceController.exe", "AudioSrv");
            Assert.Equal(after, Read("AudioSrv"));
        }

        [Fact]
        public void ExampleStartsServiceThroughHelper() {
            Write("AudioSrv", "Stopped disabled");
            Assert.Contains("Audio is running", Run("Example.exe", "Audio"));
            Assert.Equal("Running auto", Read("AudioSrv"));
        }

        [Theory]
        [InlineData("Running auto", false)]
        [InlineData("StartPending auto", true)]
        [InlineData(null, true)]
        public void IsStoppedUnlessRunning(string state, bool stopped) {
            Write("Schedule", state);
            Assert.Equal(stopped, new ServiceController().IsStopped(ServiceType.TaskScheduler));
        }

        [Fact]
        public void WaitForStatusReturnsOnceReachedElseTimesOut() {
            Write("AudioSrv", "Stopped auto");
            var controller = new ServiceController();
            Assert.Throws<System.ServiceProcess.TimeoutException>(() =>
                controller.WaitForStatus(ServiceType.Audio, ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(300)));
            // This task is not awaited, so the file turns Running about 300 ms later while the
            // second wait is polling for it.
            Task.Delay(300).ContinueWith(task => Write("AudioSrv", "Running auto"));
            controller.WaitForStatus(ServiceType.Audio, ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
        }

        [Fact]
        public void ServiceTypeWithoutNameIsUnsupported() {
            // Assert.Throws matches the exact type, so a subclass of Exception would fail this
            // test.
            var ex = Assert.Throws<Exception>(() => new ServiceController().IsStopped((ServiceType) 2));
            Assert.Equal("Unsupported Service", ex.Message);
        }

        private void Write(string service, string state) {
            if (state != null)
                File.WriteAllText(Path.Combine(servicesDir, service), state);
        }

        private string Read(string service) {
            var path = Path.Combine(servicesDir, service);
            // Trim drops the newline that the stub's Write appends.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        private static string Run(string exe, string arguments, [CallerFilePath] string source = "") {
            var startInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), arguments)) {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // CallerFilePath gives this source file's path, so the stubs folder resolves as
            // tests/../stubs and goes first on the colon-separated PATH.
            startInfo.EnvironmentVariables["PATH"] = Path.Combine(Path.GetDirectoryName(source), "..", "stubs") + ":" + startInfo.EnvironmentVariables["PATH"];
            using (var process = Process.Start(startInfo)) {
                // All output is read before waiting, so a full pipe cannot stop the child from
                // exiting.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }
    }
}
