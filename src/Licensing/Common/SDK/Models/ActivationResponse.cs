/*
 * Body of the activation reply as RestSharp deserializes it from the response.
 */
namespace Licensing.Common.SDK.Models{
    public class ActivationResponse {
        public string Data { get; set; }

        public bool Success { get; set; }

        public string Message { get; set; }
    }
}
