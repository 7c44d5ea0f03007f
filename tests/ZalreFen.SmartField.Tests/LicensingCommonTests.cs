using System;
using System.IO;
using Babel.Licensing;
using LicenseServerStandIn;
using Licensing.Common;
using Licensing.Common.Serials;
using Xunit;

namespace ZalreFen.SmartField.Tests
{
    /// <summary>ZalreFenLicensing keeps the license path in the static FileLicenseProvider.LicenseFile: these tests run alone.</summary>
    [CollectionDefinition("ZalreFenLicensing", DisableParallelization = true)]
    public class ZalreFenLicensingCollection { }

    [Collection("ZalreFenLicensing")]
    public class LicensingCommonTests : IDisposable
    {
        /// <summary>The tests' own application folder: the product's ("ZalreFen") is never written.</summary>
        internal const string Folder = "ZalreFenTests";

        /// <summary>
        /// Passes Folder to the base class and exposes the protected RenewSubscriptionIfNeeded.
        /// </summary>
        private class TestLicensing : ZalreFenLicensing
        {
            public TestLicensing() : base(Folder) { }
            public LicenseResult Renew(XmlLicense license) { return RenewSubscriptionIfNeeded(license, true); }
        }

        public LicensingCommonTests() { Clean(); }
        public void Dispose() { Clean(); }

        /// <summary>
        /// Deletes the folder with everything in it. ActivationWizardTests calls this too.
        /// </summary>
        internal static void Clean()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteNix", Folder);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Builds a standard serial with version character '4', feature level as numeric token 2
        /// and primary key as numeric token 3. The result is the app code, three hex digits and
        /// four hex groups of five, which comes to 2+3+4×6 = 29 characters.
        /// </summary>
        internal static string MakeSerial(string appCode, string featureLevel, string primaryKey)
        {
            var generator = ZalreFenSerial.CreateStandard<SerialGenerator>(appCode, '4');
            generator.AddToken(2, "m", SerialGenerator.TokenTypes.Numeric, featureLevel);
            generator.AddToken(3, "l", SerialGenerator.TokenTypes.Numeric, primaryKey);
            return generator.GetLicenseKey();
        }

        /// <summary>
        /// An XML licence with id 7 and the Standard feature, built without signing, which serves
        /// as the "unsigned" row.
        /// </summary>
        private static string LicenseXml()
        {
            var license = new XmlLicense().WithId("7").WithFeature(ZalreFenLicensing.FEATURE_STANDARD, null, null);
            var builder = new XmlLicenseBuilder();
            builder.AddOrUpdate(license);
            return builder.ToXml();
        }

        [Theory]
        [InlineData("not a license")]
        [InlineData("unsigned")]
        public void ValidateStandardOrSubscription_RefusesWhatIsNotTheProductsLicense(string kind)
        {
            var licensing = new TestLicensing();
            var result = licensing.ValidateStandardOrSubscription(true);
            Assert.False(result.Success);
            Assert.Equal("Unable to locate license file. Please verify proper installation and try again.", result.Message);

            // Validation reports the exact message XmlLicenseManager.Validate throws for the same
            // text.
            string text = kind == "not a license" ? kind : LicenseXml();
            licensing.PersistLicense(text);
            result = licensing.ValidateStandardOrSubscription(true);
            Assert.False(result.Success);
            Assert.NotEmpty(result.Message);
            Assert.Equal(Record.Exception(() => new XmlLicenseManager().Validate(text, null, null)).Message, result.Message);
        }

        [Fact]
        public void PersistLicense_WritesWhereValidationReads()
        {
            // A second instance validates, which leaves the static LicenseFile pointing at this
            // folder's ZalreFen4.licenses, the same file the first instance wrote.
            new TestLicensing().PersistLicense("<License />");
            new TestLicensing().ValidateFeature("Standard", false);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteNix", Folder, "ZalreFen4.licenses"), FileLicenseProvider.LicenseFile);
            Assert.Equal("<License />", File.ReadAllText(FileLicenseProvider.LicenseFile));
        }

        /// <summary>
        /// The rows bracket the seven-day window: 3 days left asks the server, and then fails with
        /// a missing registration id or with the server down, while 30 days left succeeds with a
        /// null message and asks nothing.
        /// </summary>
        [Theory]
        [InlineData(3, "42", true, "License 7 (registration 42) cannot be renewed")]
        [InlineData(3, null, true, "Unable to parse license. Please contact LanteNix for an updated license")]
        [InlineData(3, "42", false, "Unable to connect to activation server")]
        [InlineData(30, "42", true, null)]
        public void RenewSubscriptionIfNeeded_AsksTheServerWithinSevenDaysOfExpiry(int daysLeft, string regid, bool serverUp, string message)
        {
            using (var server = new LicenseServer())
            {
                if (serverUp) server.Start();
                var license = new XmlLicense().WithId("7").WithFeature(ZalreFenLicensing.FEATURE_SUBSCRIPTION_V1, null, null, DateTime.UtcNow.AddDays(daysLeft));
                if (regid != null) license.WithField(ZalreFenLicensing.REGID_FIELD, regid);

                // When the server is not started, BaseUrl is still used, but nothing answers
                // there.
                var result = new TestLicensing { CustomSDKUrl = server.BaseUrl }.Renew(license);

                Assert.Equal(message == null, result.Success);
                if (message == null) Assert.Null(result.Message);
                else Assert.StartsWith(message, result.Message);
            }
        }

        [Theory]
        [InlineData("A7", "0", "123456", FeatureIntent.Intent0)]
        [InlineData("3F", "1", "1048575", FeatureIntent.Intent1)]
        public void FromSerialNumber_GivesBackTheValuesPutIn(string appCode, string featureLevel, string primaryKey, FeatureIntent intent)
        {
            string serial = MakeSerial(appCode, featureLevel, primaryKey);
            Assert.Matches("^" + appCode + "[0-9A-F]{3}(-[0-9A-F]{5}){4}$", serial);

            var read = ZalreFenSerial.FromSerialNumber(serial);

            Assert.True(read.IsProperLicenseKey(serial));
            Assert.Equal(long.Parse(primaryKey), read.ExtractPrimaryKey());
            Assert.Equal(intent, read.ExtractFeatureIntent());
        }

        [Fact]
        public void IsProperLicenseKey_RefusesAnotherVersionOrMalformedText()
        {
            string serial = MakeSerial("A7", "0", "5");
            var read = ZalreFenSerial.FromSerialNumber(serial);

            // A reader expecting version '5' refuses a serial made with '4'.
            Assert.False(ZalreFenSerial.FromSerialNumber(serial, '5').IsProperLicenseKey(serial));
            // The rejected forms are a cut-off serial, spaces in place of dashes, a last character
            // that is not hex ('G'), and a changed first character of the app code.
            foreach (string bad in new[] { serial.Substring(0, 23), serial.Replace('-', ' '), serial.Substring(0, 28) + "G", "B" + serial.Substring(1) })
                Assert.False(read.IsProperLicenseKey(bad), bad);
            // Reading a cut-off serial throws FormatException instead of giving a reader.
            Assert.Throws<FormatException>(() => ZalreFenSerial.FromSerialNumber(serial.Substring(0, 23)));
        }
    }
}
