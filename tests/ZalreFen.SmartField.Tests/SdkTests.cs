/*
 * Drives LicenseSDK against a local LicenseServer. The server starts in the constructor and stops
 * in Dispose, and since xUnit creates a new instance for each test method, every test gets its own
 * running server. The tests check that refused activations and renewals come back with Success
 * false, null Data and the server's message. They also check that a non-success HTTP status is
 * raised as an EndpointException.
 */
using System;
using System.Net;
using LicenseServerStandIn;
using Licensing.Common.SDK;
using Licensing.Common.SDK.Models;
using Xunit;

namespace ZalreFen.SmartField.Tests
{
    public class SdkTests : IDisposable
    {
        private readonly LicenseServer server = new LicenseServer();

        public SdkTests() { server.Start(); }
        public void Dispose() { server.Stop(); }

        [Fact]
        public void ActivateAndRenew_BringBackTheServersRefusal()
        {
            var sdk = new LicenseSDK(server.BaseUrl);

            // Activation and renewal go through separate endpoint objects of the same SDK
            // instance.
            ActivationResponse activation = sdk.Activation.Activate(new ActivationRequest { SerialNumber = "A799A-4010B-1331A-1E240-158D4", MachineKey = "MK", UserKey = "me" });
            RenewResponse renewal = sdk.Renewal.Renew(new RenewRequest { id = 7, regid = 42 });

            Assert.False(activation.Success);
            Assert.Null(activation.Data);
            Assert.StartsWith("Serial number 'A799A-4010B-1331A-1E240-158D4' cannot be activated for machine 'MK' and user 'me'", activation.Message);
            Assert.False(renewal.Success);
            Assert.Null(renewal.Data);
            Assert.StartsWith("License 7 (registration 42) cannot be renewed", renewal.Message);
        }

        [Fact]
        public void NonSuccessStatus_BecomesEndpointException()
        {
            // Appending "unknown/" to the base URL makes the server answer 404. The exception
            // carries that status and a message prefixed with "Activation Server says: ".
            var ex = Assert.Throws<EndpointException>(() => new LicenseSDK(server.BaseUrl + "unknown/").Renewal.Renew(new RenewRequest { id = 7, regid = 42 }));

            Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);
            Assert.Equal("Activation Server says: Not Found", ex.Message);
        }
    }
}
