/*
 * Client for the licensing server that stores the base URL and custom headers and builds endpoint
 * objects holding a reference back to it. All requests go through one pipeline: Execute creates a
 * fresh RestClient, and PrepareRequest sets the base URL, JSON format and headers. RestSharp then
 * sends the request, and ValidateResponse turns unexpected status codes or transport errors into
 * exceptions. Subclasses can override the protected virtual steps to add authorization headers or
 * more endpoints.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Licensing.Common.SDK.Endpoints;
using RestSharp;

namespace Licensing.Common.SDK
{
    public class LicenseSDK
    {
        /// <summary>
        /// Activate API Url Prefix
        /// </summary>
        public const string API_BASE_URL = "http://activate.licensing-server.example/v40/api/";

        #region Constructors
        public LicenseSDK() : this(string.Empty, string.Empty, API_BASE_URL) { }
        public LicenseSDK(string baseUrl) : this(string.Empty, string.Empty, baseUrl) { }
        public LicenseSDK(string applicationKey, string applicationSecret) : this(applicationKey, applicationSecret, API_BASE_URL) { }
        /// <summary>
        /// A null or empty baseUrl falls back to API_BASE_URL.
        /// </summary>
        public LicenseSDK(string applicationKey, string applicationSecret, string baseUrl)
        {
            bool hasNoBaseUrl = string.IsNullOrEmpty(baseUrl);
            if (hasNoBaseUrl)
                baseUrl = API_BASE_URL;
            BaseUrl = baseUrl;
            CustomHeaders = new List<KeyValuePair<string, string>>();
            InstanceCache = new Dictionary<string, object>();
            // The constructor calls a virtual method, so a subclass override runs before the
            // subclass's own constructor body; BaseUrl and the collections are already set by
            // then.
            ConstructEndpoints();
            // The 40-second default is stored as 40000 milliseconds.
            TimeSpan asyncTimeout = TimeSpan.FromSeconds(40.0);
            AsyncTimeoutMillisecond = (int)asyncTimeout.TotalMilliseconds;
        }
        #endregion

        #region Public Properties
        public int AsyncTimeoutMillisecond { get; set; }
        /// <summary>
        /// Api Base Url.
        /// </summary>
        public string BaseUrl { get; set; }
        /// <summary>
        /// Custom headers to be sent with the http requests.
        /// </summary>
        public List<KeyValuePair<string, string>> CustomHeaders { get; set; }
        #endregion

        #region Protected Properties
        /// <summary>
        /// Instance cache.
        /// </summary>
        protected internal Dictionary<string, object> InstanceCache { get; set; }
        #endregion

        #region Web Client
        /// <summary>
        /// Executes the request and returns the raw response.
        /// </summary>
        public IRestResponse Execute(RestRequest request)
        {
            // Each call builds a new client, so changes to BaseUrl or CustomHeaders apply to the
            // next request and default headers never pile up across calls.
            var client = new RestClient();
            PrepareRequest(client, request);
            var response = client.Execute(request);
            ValidateResponse(response);
            return response;
        }

        /// <summary>
        /// Executes the request and returns the simply typed response.
        /// </summary>
        public T Execute<T>(RestRequest request) where T : new()
        {
            // Data holds the body that RestSharp deserialized into T. It is returned only after
            // ValidateResponse has accepted the status and found no ErrorException.
            var client = new RestClient();
            PrepareRequest(client, request);
            var response = client.Execute<T>(request);
            ValidateResponse(response);
            return response.Data;
        }

        /// <summary>
        /// Adds necessary authorization and content negotiation http headers. 
        /// </summary>
        protected virtual void PrepareRequest(RestClient client, RestRequest request)
        {
            // new Uri throws before any network traffic if BaseUrl is null or not an absolute URI.
            client.BaseUrl = new Uri(BaseUrl);
            request.RequestFormat = DataFormat.Json;
            AddCustomHeaders(client, request);
            // Custom headers are added before authorization headers.
            AddAuthorizationHeaders(client, request);
        }

        /// <summary>
        /// Adds any custom headers to the request.
        /// </summary>
        protected virtual void AddCustomHeaders(RestClient client, RestRequest request)
        {
            var hasNoCustomHeaders = (CustomHeaders == null);
            if (hasNoCustomHeaders)
                return;
            foreach (var keypair in CustomHeaders)
            {
                // Entries with a null or empty key are skipped; the value is passed on unchanged.
                var hasUsableHeader = !string.IsNullOrEmpty(keypair.Key);
                if (!hasUsableHeader)
                    continue;
                // Added as defaults on this per-call client, so they apply to this request only.
                client.AddDefaultHeader(keypair.Key, keypair.Value);
            }
        }

        /// <summary>
        /// Override to add any custom authorization http headers.
        /// </summary>
        protected virtual void AddAuthorizationHeaders(RestClient client, RestRequest request) { }

        /// <summary>
        /// Validates the response and throws an exception if necessary.
        /// </summary>
        protected virtual void ValidateResponse(IRestResponse response)
        {
            var statusCode = response.StatusCode;
            switch (statusCode)
            {
                // Only 100, 200, 201, 202, 204 and 304 pass; any other status throws.
                case HttpStatusCode.Continue:
                case HttpStatusCode.OK:
                case HttpStatusCode.Created:
                case HttpStatusCode.Accepted:
                case HttpStatusCode.NoContent:
                case HttpStatusCode.NotModified:
                    break;
                default:
                    {
                        int statusCodeAsInt = (int)response.StatusCode;
                        // RestSharp reports status 0 when no response arrived, for example on a
                        // refused connection. Any value below 100 is therefore reported as
                        // NotFound with a connection message.
                        bool success = (statusCodeAsInt >= 100);
                        if (!success)
                            throw new EndpointException(HttpStatusCode.NotFound, "Unable to connect to activation server");
                        // For example, a 500 reply yields StatusCode InternalServerError and the
                        // message "Activation Server says: " followed by the status description.
                        throw new EndpointException(response.StatusCode, string.Concat("Activation Server says: ",response.StatusDescription));
                    }
            }
            // Even with an accepted status, an ErrorException such as a deserialization failure is
            // rethrown. It is wrapped in ApplicationException, not EndpointException, so callers
            // need a separate catch.
            bool hasResponseError = (response.ErrorException != null);
            if (!hasResponseError)
                return;
            throw new ApplicationException("Error retrieving response.  Check inner details for more info.", response.ErrorException);
        }
        #endregion

        #region Endpoints
        public ActivateEndpoint Activation { get; set; }
        public RenewEndpoint Renewal { get; set; }

        /// <summary>
        /// Overrides that add endpoints should call the base to keep Activation and Renewal set.
        /// </summary>
        protected virtual void ConstructEndpoints()
        {
            Activation = new ActivateEndpoint(this);
            Renewal = new RenewEndpoint(this);
        }
        #endregion
    }
}
