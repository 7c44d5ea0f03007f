/*
 * Base for endpoint wrappers; it holds the LicenseSDK that executes their requests.
 */
namespace Licensing.Common.SDK.Endpoints
{
    public abstract class EndpointBase
    {
        public EndpointBase(LicenseSDK sdk)
        {
            Sdk = sdk;
        }

        protected virtual LicenseSDK Sdk { get; set; }
    }
}
