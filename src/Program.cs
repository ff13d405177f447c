/*
 * Entry point: starts or resumes the service named by the first argument.
 */
namespace DsServiceController {
    internal class Program {
        private static void Main(string[] args) {
            new ServiceController().StartService(args[0]);
        }
    }
}
