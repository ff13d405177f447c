/*
 * Contract for starting a known Windows service and checking whether it runs.
 */
namespace DsServiceController {
    public interface ISystemServices {
        void Start(ServiceType serviceType);
        bool IsStopped(ServiceType serviceType);
    }
}
