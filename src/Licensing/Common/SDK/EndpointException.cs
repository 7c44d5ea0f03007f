/*
 * Exception for failed calls to the licensing server that carries the HTTP status code along with
 * the message, so callers can branch on it. LicenseSDK.ValidateResponse throws it for rejected
 * status codes and for requests that got no response.
 */
using System;
using System.Net;

namespace Licensing.Common.SDK
{
    [Serializable]
    public class EndpointException : Exception
    {
        public EndpointException() { }
        /// <summary>
        /// The message becomes "HttpStatusCode: " plus the enum name, e.g. "HttpStatusCode:
        /// NotFound".
        /// </summary>
        public EndpointException(HttpStatusCode statusCode) : base(string.Format("HttpStatusCode: {0}", statusCode))
        {
            StatusCode = statusCode;
        }

        public EndpointException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public EndpointException(HttpStatusCode statusCode, string message, Exception inner) : base(message, inner)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; set; }

        /// <summary>
        /// Deserialization constructor, which the runtime formatter uses for types marked
        /// Serializable.
        /// </summary>
        protected EndpointException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
