/*
 * Tests string licenses. A license using every builder method is signed with ECDSA or RSA, written
 * as text, parsed by a new StringLicenseBuilder and compared part by part. The tests also refuse
 * altered text, other keys, unsigned text, unhandled custom restrictions and mismatched mask
 * sizes. They cover the Base32, Ascii85 and hex encodings and IdGenerator as well. FullLicense
 * supplies the license, Keys a signer with a public-only verifier, Reader a parser able to rebuild
 * SeatsRestriction, and Accepts turns parse failures and bad signatures into false.
 */
using System;
using System.IO;
using System.Linq;
using Babel.Licensing;
using Xunit;

namespace ZalreFen.SmartField.Tests
{
    public class StringLicenseTests
    {
        /// <summary>A restriction of the caller's own, written with its parameters and given back through CreateCustomRestriction.</summary>
        class SeatsRestriction : Restriction, ILicenseSerializable
        {
            /// <summary>
            /// Written as a 32-bit integer by Write and read back by Read, the only parameter this
            /// restriction carries.
            /// </summary>
            public int Seats;

            /// <summary>
            /// The name Reader's CreateCustomRestriction handler matches when it rebuilds this
            /// restriction.
            /// </summary>
            public override string Name => "Seats";

            public void Read(object context) => Seats = ((BinaryReader)context).ReadInt32();

            public void Write(object context) => ((BinaryWriter)context).Write(Seats);
        }

        static StringLicense FullLicense()
        {
            // Sets every part the builder offers, including a 300-byte feature payload and the
            // custom SeatsRestriction. Restriction order matters because the round trip compares
            // names and ids in sequence.
            return new StringLicense()
                .WithId("LIC-7").WithType("Pro")
                .IssuedAt(new DateTime(2024, 1, 2)).ExpiresAt(new DateTime(2040, 5, 6)).SupportExpiresAt(new DateTime(2039, 3, 4))
                .ForAssembly("SmartField.Core, Version=1.2.0.0, Culture=neutral, PublicKeyToken=0123456789abcdef")
                .LicensedTo("Ann Lee", "ann@example.com", "Acme", "http://acme.example", new byte[] { 9, 8, 7 })
                .ForProduct("SmartField", "1.0", "Fields for Act!", "http://sf.example")
                .WithComponents("AutoField", "CommandField")
                .WithField("Seats", "5")
                .WithFeature("Export", "CSV export", new byte[300], new DateTime(2038, 1, 1), new byte[] { 1, 2 })
                .ForBetaTesters("new grid", "rc")
                .ToRestrictedDomain("corp*", "admins")
                .WithHardwareKey("0A-1B2C")
                .WithTrialDays(30).WithMaximumRunCount(100).WithMaximumRunningInstances(2).WithTrialRunTime(TimeSpan.FromMinutes(90))
                .NotForVirtualEnvironment().RestrictedToProcess("act.exe")
                .WithRestrictions(new SeatsRestriction { Seats = 42 });
        }

        static StringLicenseBuilder Reader(ISignatureProvider verifier)
        {
            var reader = new StringLicenseBuilder(verifier);
            // Supplies an instance only for "Seats", so any other custom name leaves Restriction
            // unset.
            reader.CreateCustomRestriction += (s, e) => { if (e.RestrictionName == "Seats") e.Restriction = new SeatsRestriction(); };
            return reader;
        }

        /// <summary>True when the text loads and its signature holds; a refused text is false.</summary>
        static bool Accepts(StringLicenseBuilder reader, string text)
        {
            // Parse throws BabelLicenseException on text it cannot load, and Validate returns
            // false when the signature does not hold. Other exception types are not caught.
            try
            {
                reader.Parse(text);
                return reader.Validate();
            }
            catch (BabelLicenseException)
            {
                return false;
            }
        }

        /// <summary>
        /// The signer holds both keys and the verifier only the public one, so reading never has
        /// access to the private key.
        /// </summary>
        static (ISignatureProvider signer, ISignatureProvider verifier) Keys(string algorithm)
        {
            if (algorithm == "ECDSA")
            {
                var ec = new ECDsaSignature();
                ec.CreateKeyPair();
                return (ECDsaSignature.FromKeys(ec.PublicKey, ec.PrivateKey), ECDsaSignature.FromKeys(ec.PublicKey, null));
            }
            var rsa = new RSASignature();
            rsa.CreateKeyPair();
            // For RSA the signer is the generated pair itself, and the verifier is rebuilt from
            // its public export.
            return (rsa, RSASignature.FromKeys(rsa.ExportKeys(true)));
        }

        // Every part the loader reads survives ToString()/ToString("b85") and a new builder's Parse, and the signature holds.
        [Theory]
        [InlineData("ECDSA", "")]
        [InlineData("ECDSA", "b85")]
        [InlineData("RSA", "")]
        [InlineData("RSA", "b85")]
        public void SignedLicense_RoundTripsEveryPart(string algorithm, string format)
        {
            var (signer, verifier) = Keys(algorithm);
            StringLicense license = FullLicense();
            ILicenseBuilder builder = license.SignWith(signer);
            // An empty format writes Base32 text and "b85" writes Ascii85. The next assertion
            // checks this by whether the text decodes as Base32.
            string text = builder.ToReadableString(format);
            Assert.Equal(format == "b85", !Base32Encoding.CanDecode(text));

            var reader = Reader(verifier);
            reader.Parse(text);
            Assert.True(reader.Validate());
            var read = (StringLicense)reader.ToLicenses().Single();

            Assert.Equal(("LIC-7", "Pro"), (read.Id, read.Type));
            // Dates are compared as nullable values, so a missing date would not match a set one.
            Assert.Equal(new DateTime?[] { license.IssueDate, license.ExpireDate, license.SupportExpireDate }, new[] { read.IssueDate, read.ExpireDate, read.SupportExpireDate });
            Assert.Equal(license.Assemblies, read.Assemblies);
            Assert.Equal(license.Components, read.Components);
            Assert.Equal(new[] { "Ann Lee", "ann@example.com", "Acme", "http://acme.example" }, new[] { read.Licensee.Name, read.Licensee.ContactInfo, read.Licensee.Company, read.Licensee.Url });
            Assert.Equal(new byte[] { 9, 8, 7 }, read.Licensee.Data);
            Assert.Equal(new[] { "SmartField", "1.0", "Fields for Act!", "http://sf.example" }, new[] { read.Product.Name, read.Product.Version, read.Product.Description, read.Product.Url });
            Assert.Equal(("Seats", "5"), (read.Fields.Single().Name, read.Fields.Single().Value));
            // The feature Id is compared with the original's, whatever value it was given when
            // written.
            Feature feature = read.Features.Single(), original = license.Features.Single();
            Assert.Equal((original.Id, "Export", "CSV export", original.ExpireDate), (feature.Id, feature.Name, feature.Description, feature.ExpireDate));
            Assert.Equal(300, feature.Data.Length);
            Assert.Equal(new byte[] { 1, 2 }, feature.Key);

            // Restrictions must come back with the same names and ids in the same order.
            Assert.Equal(license.Restrictions.Select(r => r.Name), read.Restrictions.Select(r => r.Name));
            Assert.Equal(license.Restrictions.Select(r => r.Id), read.Restrictions.Select(r => r.Id));
            var beta = read.Restrictions.OfType<BetaRestriction>().Single();
            Assert.Equal(("new grid", "rc"), (beta.RecentChanges, beta.BuildType));
            var domain = read.Restrictions.OfType<DomainRestriction>().Single();
            Assert.Equal(("corp*", "admins"), (domain.Domain, domain.Role));
            Assert.Equal("0A-1B2C", read.Restrictions.OfType<HardwareRestriction>().Single().HardwareKey);
            var trial = read.Restrictions.OfType<TrialRestriction>().Single();
            Assert.Equal((30, 100, 2, TimeSpan.FromMinutes(90)), (trial.ExpireDays.Value, trial.RunCount.Value, trial.RunInstances.Value, trial.RunTime.Value));
            var usage = read.Restrictions.OfType<UsageRestriction>().Single();
            // NotForVirtualEnvironment reads back as CanRunInVirtualEnvironment false, and
            // RestrictedToProcess as ProcessList. The cast makes the tuple types match.
            Assert.Equal(("act.exe", (bool?)false), (usage.ProcessList, usage.CanRunInVirtualEnvironment));
            // The custom restriction's value survives only because Reader's handler created a
            // SeatsRestriction to read into.
            Assert.Equal(42, read.Restrictions.OfType<SeatsRestriction>().Single().Seats);
        }

        // One changed character anywhere: never a valid license; either the signature fails or the text is refused.
        [Theory]
        [InlineData("ECDSA")]
        [InlineData("RSA")]
        public void ChangedCharacter_IsRefused(string algorithm)
        {
            var (signer, verifier) = Keys(algorithm);
            string text = FullLicense().SignWith(signer).ToReadableString("");
            // Tries positions 0, 7, 14 and so on. Each pass starts from a fresh copy, so only one
            // character differs at a time.
            for (int i = 0; i < text.Length; i += 7)
            {
                char[] chars = text.ToCharArray();
                // Uses 'R' when the character is already 'Q', so the text always changes.
                chars[i] = chars[i] == 'Q' ? 'R' : 'Q';
                // A new Reader each pass keeps earlier parses from affecting the result.
                Assert.False(Accepts(Reader(verifier), new string(chars)), "changed character " + i + " still validates");
            }
        }

        // The signature binds the key: another key or an unsigned license does not validate.
        [Fact]
        public void OtherKeyOrNoSignature_DoesNotValidate()
        {
            var (signer, _) = Keys("ECDSA");
            var (_, otherVerifier) = Keys("ECDSA");
            var license = new StringLicense().WithId("9").ExpiresAt(new DateTime(2040, 1, 1)).WithTrialDays(10);
            string signed = license.SignWith(signer).ToReadableString("b85");

            // The signer also verifies, while a verifier from another ECDSA pair refuses the same
            // text.
            Assert.True(Accepts(new StringLicenseBuilder(signer), signed));
            Assert.False(Accepts(new StringLicenseBuilder(otherVerifier), signed));

            var unsigned = new StringLicenseBuilder(signer);
            // Added without Sign, so the text carries no signature.
            unsigned.AddOrUpdate(license);
            var check = new StringLicenseBuilder(signer);
            // Unsigned text still parses and its license is readable, but Validate reports false.
            check.Parse(unsigned.ToString());
            Assert.Equal("9", check.ToLicenses().Single().Id);
            Assert.False(check.Validate());
        }

        // Without CreateCustomRestriction the loader cannot make the custom restriction.
        [Fact]
        public void UnknownCustomRestriction_IsRefused()
        {
            var (signer, verifier) = Keys("ECDSA");
            string text = new StringLicense().WithId("a").WithRestrictions(new SeatsRestriction { Seats = 1 }).SignWith(signer).ToReadableString("");
            // Without a handler for "Seats", Parse throws instead of skipping the unknown
            // restriction.
            Assert.Throws<BabelLicenseException>(() => new StringLicenseBuilder(verifier).Parse(text));
        }

        // The body is masked with the prefix: a builder reads only with the mask size the license was written with.
        [Fact]
        public void MaskSizeMismatch_IsRefused()
        {
            var (signer, verifier) = Keys("ECDSA");
            var builder = new StringLicenseBuilder(signer);
            builder.SetMaskSize(9);
            builder.AddOrUpdate(new StringLicense().WithId("LIC").WithType("Std"));
            builder.Sign();
            string text = builder.ToString();

            var reader = new StringLicenseBuilder(verifier);
            reader.SetMaskSize(9);
            // A reader set to the same mask size 9 accepts the text and reads its id, while a
            // default reader refuses it.
            Assert.True(Accepts(reader, text));
            Assert.Equal("LIC", reader.ToLicenses().Single().Id);
            Assert.False(Accepts(new StringLicenseBuilder(verifier), text));
        }

        // Each encoding round-trips random bytes; CanDecode refuses text of another alphabet.
        [Theory]
        [InlineData("b32")]
        [InlineData("b85")]
        [InlineData("hex")]
        public void Encoding_RoundTripsRandomBytes(string name)
        {
            // Selects the encoding under test from the theory argument.
            IEncoding encoding = name == "b32" ? new Base32Encoding() : name == "b85" ? (IEncoding)new Ascii85Encoding() : new HexEncoding();
            var random = new Random(name.GetHashCode());
            // Lengths 0 to 39 include the empty array and every partial final block of each
            // encoding.
            for (int length = 0; length < 40; length++)
            {
                var bytes = new byte[length];
                random.NextBytes(bytes);
                string text = encoding.Encode(bytes);
                // Every character of the encoded text must belong to the encoding's own alphabet.
                Assert.True(text.All(encoding.IsValidChar));
                Assert.Equal(bytes, encoding.Decode(text));
            }
        }

        [Fact]
        public void CanDecode_RefusesOtherAlphabets()
        {
            string b85 = new Ascii85Encoding().Encode(new byte[] { 0xF0, 0x0D, 0x1E, 0x55, 0xAA, 0x01, 0x02 });
            Assert.True(Ascii85Encoding.CanDecode(b85));
            Assert.False(Base32Encoding.CanDecode(b85));
            // "MZXW6YQ" uses only Base32 letters, but '1' and '8' are outside its A–Z and 2–7
            // alphabet.
            Assert.True(Base32Encoding.CanDecode("MZXW6YQ"));
            Assert.False(Base32Encoding.CanDecode("MZXW6YQ1"));
            Assert.False(Base32Encoding.CanDecode("MZXW6YQ8"));
            Assert.False(Ascii85Encoding.CanDecode("Grüße"));
            Assert.False(Ascii85Encoding.CanDecode("abc\"d"));
            Assert.False(Ascii85Encoding.CanDecode("abcdef"));
            // "MZXW6YR" passes the alphabet check yet Decode throws FormatException, so CanDecode
            // does not prove that text decodes.
            Assert.Throws<FormatException>(() => new Base32Encoding().Decode("MZXW6YR"));
        }

        // IdGenerator ids have the asked length and prefix, and differ each call.
        [Theory]
        [InlineData(IdFormat.Hex, "0123456789ABCDEF")]
        [InlineData(IdFormat.Decimal, "0123456789")]
        [InlineData(IdFormat.Base32, "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567")]
        public void IdGenerator_MakesIdsOfLengthAndPrefix(IdFormat format, string alphabet)
        {
            // The total length of 16 includes the 4-character prefix "LIC-", leaving 12 generated
            // characters in the chosen alphabet.
            var generator = new IdGenerator("LIC-", 16) { Format = format };
            var ids = Enumerable.Range(0, 20).Select(i => generator.CreateId()).ToList();
            Assert.All(ids, id => Assert.True(id.Length == 16 && id.StartsWith("LIC-") && id.Substring(4).All(c => alphabet.IndexOf(c) >= 0), id));
            // All 20 ids must differ.
            Assert.Equal(ids.Count, ids.Distinct().Count());
            // The static Create counts the prefix in its length too: "ab" plus 5 generated
            // characters makes 7.
            Assert.Equal(7, IdGenerator.Create("ab", 7).Length);
        }
    }
}
