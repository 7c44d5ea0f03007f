using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using Babel.Licensing;
using Xunit;

namespace ZalreFen.SmartField.Tests
{
    public class ValidationTests
    {
        static readonly RSASignature Key = XmlLicenseTests.NewKey();

        /// <summary>A manager that verifies with the caller's key (the public half of <see cref="Key"/>).</summary>
        static XmlLicenseManager Manager()
        {
            return new XmlLicenseManager { SignatureProvider = RSASignature.FromKeys(Key.ExportKeys(true)) };
        }

        static XmlLicense NewLicense(string id)
        {
            return new XmlLicense().WithId(id).LicensedTo("Ann").ExpiresAt(DateTime.UtcNow.AddDays(10));
        }

        static string Sign(params XmlLicense[] licenses)
        {
            return Sign(Key, licenses);
        }

        static string Sign(ISignatureProvider key, params XmlLicense[] licenses)
        {
            var builder = new XmlLicenseBuilder(key);
            foreach (XmlLicense license in licenses)
                builder.AddOrUpdate(license);
            builder.Sign();
            return builder.ToXml();
        }

        static BabelLicenseException Refused(XmlLicenseManager manager, string text, Type type = null)
        {
            Assert.False(manager.IsValid(text, type));
            return Assert.Throws<BabelLicenseException>(() => manager.Validate(text, type));
        }

        // A3: a good text gives back its license, verified with the key the caller sets.
        [Fact]
        public void Validate_GoodText_ReturnsLicense()
        {
            string text = Sign(NewLicense("L1").UseOnlyAt("authenticated, Runtime"));

            Assert.True(Manager().IsValid(text));
            Assert.Equal("Ann", Manager().Validate(text).Licensee.Name);
        }

        // Without a caller's key the text is verified with the licensed assembly's strong name key, never its own.
        [Fact]
        public void Validate_WithoutCallersKey_TrustsOnlyTheStrongName()
        {
            var rsa = new RSACryptoServiceProvider(1024);
            var name = new AssemblyName("StrongLicensed") { KeyPair = new StrongNameKeyPair(rsa.ExportCspBlob(true)), Version = new Version(1, 0) };
            Type strong = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run)
                .DefineDynamicModule("m").DefineType("Strong.Widget", TypeAttributes.Public).CreateType();
            XmlLicense license = NewLicense("S").ForAssembly(strong.Assembly.FullName);

            Assert.Equal("S", new XmlLicenseManager().Validate(Sign(new RSASignature(rsa), license), strong).Id);
            string selfSigned = Sign(license);
            Assert.Equal(LicenseStatus.InvalidSignature, Refused(new XmlLicenseManager(), selfSigned, strong).Status);
            // An XML-DSig text too: signed with the strong name key it validates, signed with another it is refused.
            Assert.Equal("S", new XmlLicenseManager().Validate(Sign(new RSASignature(rsa).ToXmlDigitalSignature(), license), strong).Id);
            Assert.Equal(LicenseStatus.InvalidSignature, Refused(new XmlLicenseManager(), Sign(Key.ToXmlDigitalSignature(), license), strong).Status);
            Assert.Equal(LicenseStatus.AssemblyNotSigned, Refused(new XmlLicenseManager(), selfSigned, typeof(ValidationTests)).Status);
            Assert.Equal(LicenseStatus.NoPublicKey, Refused(new XmlLicenseManager(), selfSigned).Status);
        }

        public static TheoryData<string, LicenseStatus> BadTexts()
        {
            string good = Sign(NewLicense("L1"));
            var unsigned = new XmlLicenseBuilder();
            unsigned.AddOrUpdate(NewLicense("L1"));
            return new TheoryData<string, LicenseStatus>
            {
                { good.Replace("Ann", "Bob"), LicenseStatus.InvalidSignature },
                { unsigned.ToXml(), LicenseStatus.NoSignature },
                { "not a license", LicenseStatus.BadLicenseFormat },
                { good.Replace("<Licensee", "<Fields><Field>v</Field></Fields><Licensee"), LicenseStatus.BadLicenseFormat },
                { Sign(NewLicense("L1").ExpiresAt(DateTime.UtcNow.AddMinutes(-1))), LicenseStatus.LicenseExpired },
                { Sign(NewLicense("L1").ForBetaTesters("changes", "RC", DateTime.UtcNow.AddDays(-1))), LicenseStatus.RestrictionExpired },
                { Sign(NewLicense("L1").UseOnlyAt("Designtime")), LicenseStatus.InvalidRestriction },
            };
        }

        // Each fault of a license text becomes a BabelLicenseException with its status and message.
        [Theory]
        [MemberData(nameof(BadTexts))]
        public void Validate_BadText_ThrowsWithStatus(string text, LicenseStatus status)
        {
            BabelLicenseException e = Refused(Manager(), text);
            Assert.Equal(status, e.Status);
            Assert.StartsWith(LicenseMessagesOf(status), e.Message);
        }

        static string LicenseMessagesOf(LicenseStatus status)
        {
            return new BabelLicenseException(status).Message;
        }

        // The caller's key wins over the license's own; a key without public part cannot verify.
        [Fact]
        public void Validate_CallersKey_WrongOrEmpty_Refused()
        {
            string text = Sign(NewLicense("L1"));
            Assert.Equal(LicenseStatus.InvalidSignature,
                Refused(new XmlLicenseManager { SignatureProvider = XmlLicenseTests.NewKey() }, text).Status);
            Assert.Equal(LicenseStatus.NoPublicKey,
                Refused(new XmlLicenseManager { SignatureProvider = new RSASignature() }, text).Status);
        }

        // A failed restriction names itself; a custom one comes from CreateCustomRestriction and is validated.
        [Fact]
        public void Validate_CustomRestriction_ThroughEvent()
        {
            string text = Sign(NewLicense("L1").WithRestrictions(new SeatRestriction()));
            var manager = Manager();
            Assert.Contains("Seats", Refused(manager, text).Message);

            int seats = 0;
            manager.CreateCustomRestriction += (s, e) => e.Restriction = new SeatRestriction { Seats = seats };
            BabelLicenseException refused = Refused(manager, text);
            Assert.Equal(LicenseStatus.InvalidRestriction, refused.Status);
            Assert.Contains("(Seats)", refused.Message);

            seats = 3;
            Assert.Equal(3, ((SeatRestriction)manager.Validate(text).Restrictions.Single()).Seats);
        }

        // In a set the first license that holds is returned; when none holds every fault is reported.
        [Fact]
        public void Validate_SeveralLicenses()
        {
            XmlLicense expired = NewLicense("OLD").ExpiresAt(DateTime.UtcNow.AddDays(-1));
            Assert.Equal("NEW", Manager().Validate(Sign(expired, NewLicense("NEW"))).Id);

            BabelLicenseException e = Refused(Manager(), Sign(expired, NewLicense("BETA").UseOnlyAt("Designtime")));
            Assert.Equal(LicenseStatus.MultipleLicenseValidationErrors, e.Status);
            Assert.Equal(new[] { LicenseStatus.LicenseExpired, LicenseStatus.InvalidRestriction },
                ((AggregateException)e.InnerException).InnerExceptions.Select(x => ((BabelLicenseException)x).Status).ToArray());
        }

        // With a type, only licenses for its assembly (name, wildcard, version) and its components hold.
        [Theory]
        [InlineData("ZalreFen.SmartField.Tests", null, null)]
        [InlineData("ZalreFen.*", null, null)]
        [InlineData("*", "ZalreFen.SmartField.Tests.Validation*", null)]
        [InlineData("ZalreFen.SmartField.Tests", "ValidationTests", null)]
        [InlineData("Other.Assembly", null, LicenseStatus.AssemblyNotLicensed)]
        [InlineData("ZalreFen.SmartField.Tests, Version=9.9.9.9", null, LicenseStatus.AssemblyNotLicensed)]
        [InlineData("ZalreFen.SmartField.Tests", "Other.Component", LicenseStatus.ComponentNotLicensed)]
        public void Validate_TypeFilter(string assembly, string component, LicenseStatus? status)
        {
            XmlLicense license = NewLicense("L1").ForAssembly(assembly);
            if (component != null)
                license.WithComponents(component);
            string text = Sign(license);

            var manager = Manager();
            Assert.Equal("L1", manager.Validate(text).Id);
            if (status == null)
                Assert.Equal("L1", manager.Validate(text, typeof(ValidationTests)).Id);
            else
                Assert.Equal(status, Refused(manager, text, typeof(ValidationTests)).Status);
        }
    }
}
