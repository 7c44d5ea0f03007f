using System;
using System.IO;
using System.Linq;
using Babel.Licensing;
using Xunit;

namespace ZalreFen.SmartField.Tests
{
    public class XmlLicenseTests
    {
        const string Assembly = "Test.Asm, Version=1.2.3.4, Culture=neutral, PublicKeyToken=b77a5c561934e089";
        static readonly DateTime Issued = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        internal static RSASignature NewKey()
        {
            var key = new RSASignature();
            key.CreateKeyPair();
            return key;
        }

        static XmlLicense FullLicense()
        {
            return new XmlLicense()
                .WithId("LIC-1").WithType("Standard")
                .IssuedAt(Issued).ExpiresAt(Issued.AddYears(5)).SupportExpiresAt(Issued.AddYears(1))
                .LicensedTo("Ann Lee", "ann@example.org", "Acme", "http://acme.example", new byte[] { 1, 2, 3 })
                .ForProduct("SmartField", "4.0", "Layout fields", "http://smartfield.example")
                .ForAssembly(Assembly)
                .WithComponents("Acme.Widget", "Acme.Tools.*")
                .WithField("regid", "42")
                .WithFeature("Standard", "The standard edition", new byte[] { 9, 8 }, Issued.AddDays(90), new byte[] { 7 })
                .WithTrialDays(30).WithMaximumRunCount(5).WithMaximumRunningInstances(2).WithTrialRunTime(TimeSpan.FromHours(2))
                .WithHardwareKey("ABCD-EFGH")
                .UseOnlyAt("Runtime").NotForVirtualEnvironment().RestrictedToProcess("app.exe")
                .ForBetaTesters("New layout engine", "RC1", Issued.AddDays(60))
                .ToRestrictedDomain("corp.example", "Admins");
        }

        // A1: a license with every part, signed with a fresh RSASignature, written with ToXml and read back with Parse and Load.
        [Fact]
        public void FullLicense_SignedWrittenAndReadBack_EveryValueEqual()
        {
            RSASignature key = NewKey();
            ILicenseBuilder built = FullLicense().SignWith(key);
            string xml = ((XmlLicenseBuilder)built).ToXml();

            var parsed = new XmlLicenseBuilder();
            parsed.Parse(xml);
            AssertFullLicense((XmlLicense)parsed.ToLicenses().Single());
            Assert.True(parsed.HasSignature);

            string path = Path.GetTempFileName();
            try
            {
                built.Save(path);
                var loaded = new XmlLicenseBuilder(RSASignature.FromKeys(key.ExportKeys(true)));
                loaded.Load(path);
                AssertFullLicense((XmlLicense)loaded.ToLicenses().Single());
                Assert.True(loaded.Validate());
            }
            finally
            {
                File.Delete(path);
            }
        }

        static void AssertFullLicense(XmlLicense l)
        {
            Assert.Equal(new object[] { "LIC-1", "Standard", Issued, Issued.AddYears(5), Issued.AddYears(1) },
                new object[] { l.Id, l.Type, l.IssueDate, l.ExpireDate, l.SupportExpireDate });
            Assert.Equal(new[] { "Ann Lee", "ann@example.org", "Acme", "http://acme.example" },
                new[] { l.Licensee.Name, l.Licensee.ContactInfo, l.Licensee.Company, l.Licensee.Url });
            Assert.Equal(new byte[] { 1, 2, 3 }, l.Licensee.Data);
            Assert.Equal(new[] { "SmartField", "4.0", "Layout fields", "http://smartfield.example" },
                new[] { l.Product.Name, l.Product.Version, l.Product.Description, l.Product.Url });
            Assert.Equal(new[] { Assembly }, l.Assemblies);
            Assert.Equal(new[] { "Acme.Widget", "Acme.Tools.*" }, l.Components);
            Assert.Equal("42", l.Fields.Single(f => f.Name == "regid").Value);

            Feature feature = l.Features.Single();
            Assert.Equal(new object[] { "Standard", "The standard edition", Issued.AddDays(90) },
                new object[] { feature.Name, feature.Description, feature.ExpireDate });
            Assert.Equal(new byte[] { 9, 8 }, feature.Data);
            Assert.Equal(new byte[] { 7 }, feature.Key);
            Assert.NotNull(feature.Id);

            Assert.True(l.IsTrial);
            TrialRestriction trial = l.Restrictions.OfType<TrialRestriction>().Single();
            Assert.Equal(new int?[] { 30, 5, 2 }, new[] { trial.ExpireDays, trial.RunCount, trial.RunInstances });
            Assert.Equal(TimeSpan.FromHours(2), trial.RunTime);
            Assert.Equal("ABCD-EFGH", l.Restrictions.OfType<HardwareRestriction>().Single().HardwareKey);
            UsageRestriction usage = l.Restrictions.OfType<UsageRestriction>().Single();
            Assert.Equal(new object[] { "Runtime", false, "app.exe" },
                new object[] { usage.Usage, usage.CanRunInVirtualEnvironment, usage.ProcessList });
            BetaRestriction beta = l.Restrictions.OfType<BetaRestriction>().Single();
            Assert.Equal(new object[] { "New layout engine", "RC1", Issued.AddDays(60) },
                new object[] { beta.RecentChanges, beta.BuildType, beta.ExpireDate });
            DomainRestriction domain = l.Restrictions.OfType<DomainRestriction>().Single();
            Assert.Equal(new[] { "corp.example", "Admins" }, new[] { domain.Domain, domain.Role });
            Assert.All(l.Restrictions, r => Assert.StartsWith("res", r.Id));
        }

        // Canonical form: the signature covers the content, not the layout; the key comes from the caller.
        [Fact]
        public void Validate_IgnoresLayout_DetectsChangeAndWantsCallersKey()
        {
            RSASignature key = NewKey();
            var builder = (XmlLicenseBuilder)new XmlLicense().WithId("L").LicensedTo("Bo").SignWith(key);
            string pretty = builder.ToReadableString("prettyxml");
            Assert.DoesNotContain("\n", pretty);
            Assert.Contains("\n", builder.ToXml());

            var reader = new XmlLicenseBuilder();
            reader.Parse(pretty);
            Assert.Throws<InvalidOperationException>(() => reader.Validate());

            foreach (string text in new[] { pretty, builder.ToXml() })
            {
                reader = new XmlLicenseBuilder(RSASignature.FromKeys(key.ExportKeys(true)));
                reader.Parse(text);
                Assert.True(reader.Validate());
                reader.Parse(text.Replace("\"Bo\"", "\"Bob\""));
                Assert.False(reader.Validate());
            }
        }

        // A restriction the reader does not know is supplied through CreateCustomRestriction, else reading fails.
        [Fact]
        public void Parse_UnknownRestriction_UsesCreateCustomRestrictionOrFails()
        {
            string xml = ((XmlLicenseBuilder)new XmlLicense().WithId("L").WithRestrictions(new SeatRestriction())
                .SignWith(NewKey())).ToXml();

            var reader = new XmlLicenseBuilder();
            var e = Assert.Throws<BabelLicenseException>(() => reader.Parse(xml));
            Assert.Contains("Seats", e.Message);

            reader.CreateCustomRestriction += (s, a) => a.Restriction = a.RestrictionName == "Seats" ? new SeatRestriction() : null;
            reader.Parse(xml);
            Assert.IsType<SeatRestriction>(reader.ToLicenses().Single().Restrictions.Single());
        }

        // CopyFrom clones every part; the copy does not share restrictions or byte arrays.
        [Fact]
        public void CopyFrom_ClonesParts()
        {
            XmlLicense source = FullLicense();
            XmlLicense copy = new XmlLicense().CopyFrom(source);

            Assert.Equal(source.Licensee.Name, copy.Licensee.Name);
            Assert.NotSame(source.Licensee.Data, copy.Licensee.Data);
            Assert.Equal(source.Restrictions.Select(r => r.GetType()), copy.Restrictions.Select(r => r.GetType()));
            Assert.NotSame(source.Restrictions.First(), copy.Restrictions.First());
            Assert.Equal("corp.example", copy.Restrictions.OfType<DomainRestriction>().Single().Domain);
            BetaRestriction beta = copy.Restrictions.OfType<BetaRestriction>().Single();
            Assert.Equal(source.Restrictions.OfType<BetaRestriction>().Single().Id, beta.Id);
            Assert.Equal(Issued.AddDays(60), beta.ExpireDate);
        }
    }

    /// <summary>A custom restriction: valid while Seats is positive.</summary>
    public class SeatRestriction : Restriction
    {
        public int Seats = 1;

        public override string Name { get { return "Seats"; } }

        public override ValidationResult Validate(ILicenseContext context, Type type, object instance)
        {
            return Seats > 0 ? base.Validate(context, type, instance) : ValidationResult.Invalid;
        }
    }
}
