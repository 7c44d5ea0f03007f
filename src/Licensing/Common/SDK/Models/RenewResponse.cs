/*
 * Body of the renew reply as RestSharp deserializes it; same shape as ActivationResponse.
 */
namespace Licensing.Common.SDK.Models{
    public class RenewResponse {
        public string Data { get; set; }

        public bool Success { get; set; }

        public string Message { get; set; }
    }
}
