/*
 * Sends an ActivationRequest as a JSON POST to the "activate" resource under LicenseSDK.BaseUrl
 * and returns the deserialized ActivationResponse. Failures arrive as exceptions from
 * LicenseSDK.ValidateResponse.
 */
using Licensing.Common.SDK.Models;
using RestSharp;

namespace Licensing.Common.SDK.Endpoints
{
    public class ActivateEndpoint : EndpointBase
    {
        public ActivateEndpoint(LicenseSDK api) : base(api) { }
        public Models.ActivationResponse Activate(Models.ActivationRequest input)
        {
            var request = new RestRequest(Method.POST);
            request.Resource = "activate";
            request.AddJsonBody(input);
            return Sdk.Execute<ActivationResponse>(request);
        }
    }
}
