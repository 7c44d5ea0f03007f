/*
 * Body for the activation call, serialized to JSON by ActivateEndpoint.Activate.
 */
namespace Licensing.Common.SDK.Models{
    public class ActivationRequest {
        public string SerialNumber { get; set; }

        public string MachineKey { get; set; }

        public string UserKey { get; set; }
    }
}
