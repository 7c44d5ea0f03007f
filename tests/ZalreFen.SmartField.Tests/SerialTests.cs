/*
 * Covers serials: compact string licenses signed with the ECDSA key pair of a SerialBuilder and
 * checked by SerialManager against a public key. It also checks that regrouping with
 * KeyHelpers.ToReadableKey keeps a serial readable, and the pairing rules of ECDsaSignature.
 * NewBuilder makes the keys and Serial signs a license with them. Status runs Validate on a serial
 * that must be refused and returns the status of the BabelLicenseException it throws.
 */
using System;
using System.Linq;
using Babel.Licensing;
using Xunit;

namespace ZalreFen.SmartField.Tests
{
    public class SerialTests
    {
        /// <summary>
        /// CreateKeyPair must run before Serial reads PublicKey and PrivateKey.
        /// </summary>
        static SerialBuilder NewBuilder()
        {
            var builder = new SerialBuilder();
            builder.CreateKeyPair();
            return builder;
        }

        /// <summary>A compact license signed with the builder's key pair: what SerialManager reads as a serial.</summary>
        static string Serial(SerialBuilder keys, DateTime expires, StringFormat format = StringFormat.Base32)
        {
            // FromKeys with both keys gives a signer, and Format picks the text alphabet of the
            // serial.
            var builder = new StringLicenseBuilder(ECDsaSignature.FromKeys(keys.PublicKey, keys.PrivateKey)) { Format = format };
            // The 14 trial days are read back in ReadableSerial_StillParses to prove the content
            // survives regrouping.
            builder.AddOrUpdate(new StringLicense().WithId("4711").ExpiresAt(expires).WithTrialDays(14));
            builder.Sign();
            return builder.ToString();
        }

        // Wrong public key, no public key, an expired serial: each gives its license status.
        [Fact]
        public void SerialManager_RefusesWrongKeyNoKeyAndExpiry()
        {
            SerialBuilder builder = NewBuilder();
            string serial = Serial(builder, DateTime.Today.AddDays(20));
            SerialBuilder other = NewBuilder();

            // A public key from another pair gives InvalidSignature from Validate, while IsValid
            // reports the same refusal as false without throwing.
            Assert.Equal(LicenseStatus.InvalidSignature, Status(new SerialManager { PublicKey = other.PublicKey }, serial));
            Assert.False(new SerialManager { PublicKey = other.PublicKey }.IsValid(serial));
            // A manager with no PublicKey refuses with NoPublicKey instead of skipping the
            // signature check.
            Assert.Equal(LicenseStatus.NoPublicKey, Status(new SerialManager(), serial));

            // An expiry of yesterday, signed with the right key, fails only on its date.
            string expired = Serial(builder, DateTime.Today.AddDays(-1));
            Assert.Equal(LicenseStatus.LicenseExpired, Status(new SerialManager { PublicKey = builder.PublicKey }, expired));
        }

        static LicenseStatus Status(SerialManager manager, string serial)
        {
            // Assert.Throws fails the test if Validate returns normally, so only serials that must
            // be refused belong here.
            return Assert.Throws<BabelLicenseException>(() => manager.Validate(serial)).Status;
        }

        // KeyHelpers.ToReadableKey groups (and regroups) a serial without changing what it reads as.
        [Theory]
        [InlineData(StringFormat.Base32, 4)]
        [InlineData(StringFormat.Ascii, 6)]
        public void ReadableSerial_StillParses(StringFormat format, int tokenLength)
        {
            SerialBuilder builder = NewBuilder();
            string serial = Serial(builder, DateTime.Today.AddDays(20), format);

            // Groups the serial into hyphen-separated tokens of 4 or 6 characters, then regroups
            // that result into tokens of 7 or 9. Removing the hyphens gives back the original
            // serial, so hyphens are all that grouping adds.
            string readable = KeyHelpers.ToReadableKey(serial, tokenLength);
            string regrouped = KeyHelpers.ToReadableKey(readable, tokenLength + 3);
            Assert.Equal(serial, regrouped.Replace("-", ""));
            var manager = new SerialManager { PublicKey = builder.PublicKey };
            // Passing the text as the message shows which of the three forms failed.
            Assert.All(new[] { serial, readable, regrouped }, text => Assert.True(manager.IsValid(text), text));
            Assert.True(builder.IsValid(readable));
            Assert.Equal(14, manager.Validate(readable).Restrictions.OfType<TrialRestriction>().Single().ExpireDays);
        }

        // ECDSA keys: the private key alone gives the public key back; a private key of another pair is refused; a public key verifies only.
        [Fact]
        public void ECDsaKeys_PairRules()
        {
            var key = new ECDsaSignature(ECDsaKeySize.KeySize160bit);
            key.CreateKeyPair();
            // With null for the public key, FromKeys derives it from the private key, and the
            // result equals the pair's own public key.
            Assert.Equal(key.PublicKey, ECDsaSignature.FromKeys(null, key.PrivateKey).PublicKey);

            var other = new ECDsaSignature();
            other.CreateKeyPair();
            // A public and private key from different pairs are refused with ArgumentException, as
            // is a public key string that does not load as a key.
            Assert.Throws<ArgumentException>(() => ECDsaSignature.FromKeys(key.PublicKey, other.PrivateKey));
            Assert.Throws<ArgumentException>(() => ECDsaSignature.FromKeys("bm90IGEga2V5", null));

            byte[] data = { 1, 2, 3 };
            // A verifier built from the public key alone verifies signatures but throws
            // InvalidOperationException when asked to sign.
            var verifier = ECDsaSignature.FromKeys(key.PublicKey, null);
            Assert.True(verifier.VerifyData(data, key.SignData(data)));
            Assert.False(verifier.VerifyData(new byte[] { 1, 2, 4 }, key.SignData(data)));
            Assert.Throws<InvalidOperationException>(() => verifier.SignData(data));
        }
    }
}
