/*
 * Posts a RenewRequest as JSON to the "renew" resource through the shared LicenseSDK and returns
 * the deserialized RenewResponse, following the same path as activation.
 */
using Licensing.Common.SDK.Models;
using RestSharp;

namespace Licensing.Common.SDK.Endpoints
{
    public class RenewEndpoint : EndpointBase
    {
        public RenewEndpoint(LicenseSDK api) : base(api) { }
        public Models.RenewResponse Renew(Models.RenewRequest input)
        {
            var request = new RestRequest(Method.POST);
            request.Resource = "renew";
            request.AddJsonBody(input);
            return Sdk.Execute<RenewResponse>(request);
        }
    }
}
