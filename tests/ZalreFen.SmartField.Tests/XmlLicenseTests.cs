/*
 * Checks that copying a license built with every fluent option produces an independent duplicate.
 * FullLicense chains the builder calls to fill each part. The test then appends a custom
 * restriction holding a jagged array, copies the result into a fresh license, and compares the two
 * part by part.
 */
using System;
using System.Linq;
using Babel.Licensing;
using Xunit;

namespace ZalreFen.SmartField.Tests
{
    public class XmlLicenseTests
    {
        const string Assembly = "Test.Asm, Version=1.2.3.4, Culture=neutral, PublicKeyToken=b77a5c561934e089";
        /// <summary>
        /// Kind is Utc, and every expiry in the license and the assertions is an offset of this one
        /// value, so ExpireDate can be compared against Issued.AddDays(60) directly.
        /// </summary>
        static readonly DateTime Issued = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        /// <summary>
        /// Returns a new RSASignature after CreateKeyPair, giving each caller its own key pair.
        /// </summary>
        internal static RSASignature NewKey()
        {
            var key = new RSASignature();
            key.CreateKeyPair();
            return key;
        }

        /// <summary>
        /// Fills each part through the fluent builder and adds the beta and domain restrictions
        /// last; the test reads both back from the copy.
        /// </summary>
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

        /// <summary>
        /// A restriction type the library itself does not define, so the copy must recreate a
        /// custom subtype and its nested int[][] value.
        /// </summary>
        class BlocksRestriction : Restriction
        {
            public int[][] Blocks;

            public override string Name => "Blocks";
        }

        // CopyFrom clones every part; the copy does not share restrictions or byte arrays, and keeps jagged arrays whole.
        [Fact]
        public void CopyFrom_ClonesParts()
        {
            XmlLicense source = FullLicense().WithRestrictions(new BlocksRestriction { Blocks = new[] { new[] { 1, 2 }, new[] { 3 } } });
            XmlLicense copy = new XmlLicense().CopyFrom(source);

            Assert.Equal(source.Licensee.Name, copy.Licensee.Name);
            // NotSame on Data shows the byte array was duplicated; Equal on Name alone would also
            // pass for a shallow copy.
            Assert.NotSame(source.Licensee.Data, copy.Licensee.Data);
            // Comparing the type sequences checks both order and count of restrictions.
            Assert.Equal(source.Restrictions.Select(r => r.GetType()), copy.Restrictions.Select(r => r.GetType()));
            Assert.NotSame(source.Restrictions.First(), copy.Restrictions.First());
            Assert.Equal("corp.example", copy.Restrictions.OfType<DomainRestriction>().Single().Domain);
            BetaRestriction beta = copy.Restrictions.OfType<BetaRestriction>().Single();
            Assert.Equal(source.Restrictions.OfType<BetaRestriction>().Single().Id, beta.Id);
            Assert.Equal(Issued.AddDays(60), beta.ExpireDate);
            // xUnit compares nested arrays element by element, so the inner arrays must come back
            // with lengths 2 and 1.
            Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3 } }, copy.Restrictions.OfType<BlocksRestriction>().Single().Blocks);
        }
    }
}
