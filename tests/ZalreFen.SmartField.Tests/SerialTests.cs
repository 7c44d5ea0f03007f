using System;
using System.Linq;
using Babel.Licensing;
using Xunit;

namespace ZalreFen.SmartField.Tests
{
    public class SerialTests
    {
        static SerialBuilder NewBuilder()
        {
            var builder = new SerialBuilder { LicenseId = 4711, ExpireDate = DateTime.Today.AddDays(20) };
            builder.CreateKeyPair();
            return builder;
        }

        // A5: a serial with expiry, trial days, instances, domain and hardware key is valid for its builder and,
        // with the public key only, for SerialManager, which gives back the license with those values.
        [Fact]
        public void GeneratedSerial_ValidatesWithPublicKey()
        {
            SerialBuilder builder = NewBuilder();
            builder.ExpireDays = 30;
            builder.RunInstances = 5;
            builder.DomainName = Environment.UserDomainName;
            builder.HardwareKey = new HardwareId(HardwareComponents.Cpu).ToMachineKey(4);

            string serial = builder.GenerateSerial(5);
            Assert.All(serial.Split('-').Reverse().Skip(1), token => Assert.Equal(5, token.Length));
            Assert.True(builder.IsValid(serial));

            var manager = new SerialManager { PublicKey = builder.PublicKey };
            Assert.True(manager.IsValid(serial));
            StringLicense license = manager.Validate(serial);
            Assert.Equal("4711", license.Id);
            Assert.Equal(DateTime.Today.AddDays(20), license.ExpireDate);
            var trial = license.Restrictions.OfType<TrialRestriction>().Single();
            Assert.Equal((30, 5), (trial.ExpireDays.Value, trial.RunInstances.Value));
            Assert.Equal(Environment.UserDomainName, license.Restrictions.OfType<DomainRestriction>().Single().Domain);
            Assert.Equal(builder.HardwareKey, license.Restrictions.OfType<HardwareRestriction>().Single().HardwareKey);
        }

        // Wrong public key, no public key, an expired serial: each gives its license status.
        [Fact]
        public void SerialManager_RefusesWrongKeyNoKeyAndExpiry()
        {
            SerialBuilder builder = NewBuilder();
            string serial = builder.GenerateSerial();
            SerialBuilder other = NewBuilder();

            Assert.Equal(LicenseStatus.InvalidSignature, Status(new SerialManager { PublicKey = other.PublicKey }, serial));
            Assert.False(new SerialManager { PublicKey = other.PublicKey }.IsValid(serial));
            Assert.Equal(LicenseStatus.NoPublicKey, Status(new SerialManager(), serial));

            builder.ExpireDate = DateTime.Today.AddDays(-1);
            string expired = builder.GenerateSerial();
            Assert.Equal(LicenseStatus.LicenseExpired, Status(new SerialManager { PublicKey = builder.PublicKey }, expired));
        }

        static LicenseStatus Status(SerialManager manager, string serial)
        {
            return Assert.Throws<BabelLicenseException>(() => manager.Validate(serial)).Status;
        }

        // The serial only holds what the compact form carries, so a plain serial (id, expiry, trial days) stays short in both formats;
        // KeyHelpers.ToReadableKey groups (and regroups) a serial without changing what it reads as.
        [Theory]
        [InlineData(StringFormat.Base32, 4)]
        [InlineData(StringFormat.Ascii, 6)]
        public void ReadableSerial_StillParses(StringFormat format, int tokenLength)
        {
            SerialBuilder builder = NewBuilder();
            builder.ExpireDays = 14;
            builder.SerialFormat = format;
            string serial = builder.GenerateSerial();
            Assert.True(serial.Length < 80, serial);

            string readable = KeyHelpers.ToReadableKey(serial, tokenLength);
            string regrouped = KeyHelpers.ToReadableKey(readable, tokenLength + 3);
            Assert.Equal(serial, regrouped.Replace("-", ""));
            var manager = new SerialManager { PublicKey = builder.PublicKey };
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
            Assert.Equal(key.PublicKey, ECDsaSignature.FromKeys(null, key.PrivateKey).PublicKey);

            var other = new ECDsaSignature();
            other.CreateKeyPair();
            Assert.Throws<ArgumentException>(() => ECDsaSignature.FromKeys(key.PublicKey, other.PrivateKey));
            Assert.Throws<ArgumentException>(() => ECDsaSignature.FromKeys("bm90IGEga2V5", null));

            byte[] data = { 1, 2, 3 };
            var verifier = ECDsaSignature.FromKeys(key.PublicKey, null);
            Assert.True(verifier.VerifyData(data, key.SignData(data)));
            Assert.False(verifier.VerifyData(new byte[] { 1, 2, 4 }, key.SignData(data)));
            Assert.Throws<InvalidOperationException>(() => verifier.SignData(data));
        }
    }
}
