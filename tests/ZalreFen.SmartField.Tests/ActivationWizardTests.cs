using System;
using System.Collections.Generic;
using System.Threading;
using LicenseServerStandIn;
using Licensing.Activator.UI;
using Licensing.Common;
using Xunit;
using Mode = Licensing.Activator.UI.ActivationWizard.Mode;

namespace ZalreFen.SmartField.Tests
{
    [Collection("ZalreFenLicensing")]
    public class ActivationWizardTests : IDisposable
    {
        private readonly LicenseServer server = new LicenseServer();
        private readonly List<string> notes = new List<string>();
        private readonly List<Mode> modes = new List<Mode>();
        private readonly ManualResetEventSlim failed = new ManualResetEventSlim();
        private readonly ActivationWizard wizard;

        public ActivationWizardTests()
        {
            LicensingCommonTests.Clean();
            server.Start();
            wizard = new ActivationWizard(ZalreFenLicensing.CreateForCustom(LicensingCommonTests.Folder), "SmartField", server.BaseUrl);
            wizard.Notify += (s, e) => notes.Add(e.Value);
            wizard.ModeChanged += (s, e) =>
            {
                // The list is locked because this handler can run during the asynchronous
                // activation while the test thread later reads the list.
                lock (modes) modes.Add(wizard.CurrentMode);
                if (wizard.CurrentMode == Mode.Failed) failed.Set();
            };
        }

        public void Dispose() { server.Stop(); }

        [Theory]
        [InlineData("0", "Serial number '{0}' cannot be activated for machine '")]
        [InlineData("1", "Serial code is for a terminal server but this machine is not a terminal server.")]
        public void Activation_EndsInFailedWithTheReason(string featureLevel, string error)
        {
            Assert.Equal(Mode.Introduction, wizard.CurrentMode);
            wizard.GoNext();
            Assert.Equal(Mode.AcquireSerial, wizard.CurrentMode);

            // A serial that is too short and one that is malformed each add a note and leave the
            // wizard in AcquireSerial without raising ModeChanged, so "AcquireSerial" appears only
            // once in the final mode list.
            foreach (string serial in new[] { "A7123-45678", "A7G00-00000-00000-00000-00000" })
            {
                wizard.SetSerial(serial);
                wizard.GoNext();
            }
            Assert.Equal(new[] { "You must provide a full serial number", "Invalid key. Please check your key and try again." }, notes);
            Assert.Equal(Mode.AcquireSerial, wizard.CurrentMode);

            // The feature level picks which refusal occurs. The serial is entered in lower case,
            // yet the expected message contains the upper-case serial that MakeSerial produced.
            string good = LicensingCommonTests.MakeSerial("A7", featureLevel, "1234");
            wizard.SetSerial(good.ToLower());
            wizard.GoNext();

            Assert.True(failed.Wait(TimeSpan.FromSeconds(60)));
            Assert.StartsWith(string.Format(error, good), wizard.ActivationError);
            Assert.Equal("AcquireSerial AutoActivation Failed", string.Join(" ", modes));
        }

        [Fact]
        public void DoRenew_EndsInFailedWithTheValidationMessage()
        {
            // Renewing with no licence file goes through SubscriptionAutoRenewing to Failed, and
            // reports the validation message.
            wizard.DoRenew();

            Assert.True(failed.Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal("Unable to locate license file. Please verify proper installation and try again.", wizard.ActivationError);
            Assert.Equal("SubscriptionAutoRenewing Failed", string.Join(" ", modes));
        }
    }
}
