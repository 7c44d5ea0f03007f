/*
 * Timeout variant of EndpointException whose constructors each forward to the matching base
 * constructor. Because it derives from EndpointException, any catch for EndpointException also
 * catches it.
 */
using System;
using System.Net;

namespace Licensing.Common.SDK
{
    [Serializable]
    public class EndpointTimeoutException : EndpointException
    {
        public EndpointTimeoutException() { }
        public EndpointTimeoutException(HttpStatusCode statusCode) : base(statusCode) { }
        public EndpointTimeoutException(HttpStatusCode statusCode, string message) : base(statusCode, message) { }
        public EndpointTimeoutException(HttpStatusCode statusCode, string message, Exception inner) : base(statusCode, message, inner) { }
    }
}
