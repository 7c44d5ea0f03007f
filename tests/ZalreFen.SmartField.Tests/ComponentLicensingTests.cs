using System;
using System.ComponentModel;
using System.IO;
using Babel.Licensing;
using Xunit;

namespace ZalreFen.SmartField.Tests
{
    /// <summary>A test component licensed by the license file of <see cref="FileLicenseProvider"/>.</summary>
    [LicenseProvider(typeof(FileLicenseProvider))]
    public class LicensedWidget
    {
    }

    /// <summary>A component whose base type is licensed.</summary>
    public class DerivedWidget : LicensedWidget
    {
    }

    /// <summary>A System.ComponentModel context that serves the key licenses are verified with.</summary>
    class KeyContext : LicenseContext
    {
        public override object GetService(Type type)
        {
            return type == typeof(ISignatureProvider) ? ComponentLicensingTests.PublicKey : null;
        }
    }

    /// <summary>FileLicenseProvider.LicenseFile is static and ZalreFenLicensing sets it too: run with those tests, alone.</summary>
    [Collection("ZalreFenLicensing")]
    public class ComponentLicensingTests : IDisposable
    {
        static readonly RSASignature Key = XmlLicenseTests.NewKey();
        internal static readonly RSASignature PublicKey = RSASignature.FromKeys(Key.ExportKeys(true));
        readonly string file = Path.GetTempFileName();
        readonly string previous = FileLicenseProvider.LicenseFile;

        public ComponentLicensingTests()
        {
            FileLicenseProvider.LicenseFile = file;
            BabelLicenseManager.RegisterLicenseProvider(typeof(LicensedWidget), new FileLicenseProvider { SignatureProvider = PublicKey });
        }

        public void Dispose()
        {
            FileLicenseProvider.LicenseFile = previous;
            File.Delete(file);
        }

        void WriteLicense(XmlLicense license)
        {
            license.SignWith(Key).Save(file);
        }

        // A7: a signed license file for the component's assembly and name licenses it with the registered provider's key,
        // and through System.ComponentModel with the key its context serves (without it the unsigned assembly gives none).
        [Fact]
        public void LicenseFile_LicensesComponent()
        {
            WriteLicense(new XmlLicense().WithId("W-1").ForAssembly(typeof(LicensedWidget).Assembly)
                .WithComponents(typeof(LicensedWidget).FullName, typeof(DerivedWidget).FullName));

            BabelLicenseManager.Validate(typeof(LicensedWidget));
            Assert.True(BabelLicenseManager.IsLicensed(typeof(DerivedWidget)));
            Assert.True(BabelLicenseManager.IsValid(typeof(LicensedWidget)));
            ILicense license;
            Assert.True(BabelLicenseManager.IsValid(typeof(LicensedWidget), new LicensedWidget(), out license));
            Assert.Equal("W-1", license.Id);

            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(LicensedWidget), new LicensedWidget()));

            LicenseContext context = LicenseManager.CurrentContext;
            LicenseManager.CurrentContext = new KeyContext();
            try
            {
                using (License component = LicenseManager.Validate(typeof(LicensedWidget), new LicensedWidget()))
                    Assert.Equal("W-1", component.LicenseKey);
            }
            finally
            {
                LicenseManager.CurrentContext = context;
            }
        }

        public static TheoryData<string, LicenseStatus> BadFiles()
        {
            return new TheoryData<string, LicenseStatus>
            {
                { null, LicenseStatus.ComponentNotLicensed },
                { "not a license", LicenseStatus.BadLicenseFormat },
                { "<LicenseSet />", LicenseStatus.NoSignature },
                { "component", LicenseStatus.ComponentNotLicensed },
            };
        }

        // No file, a bad file, an unsigned set or a license for another component: not licensed.
        [Theory]
        [MemberData(nameof(BadFiles))]
        public void BadLicenseFile_NotLicensed(string content, LicenseStatus status)
        {
            if (content == null)
                File.Delete(file);
            else if (content == "component")
                WriteLicense(new XmlLicense().WithId("W-2").WithComponents("Other.Widget"));
            else
                File.WriteAllText(file, content);

            Assert.False(BabelLicenseManager.IsLicensed(typeof(LicensedWidget)));
            Assert.False(BabelLicenseManager.IsValid(typeof(DerivedWidget)));
            var e = Assert.Throws<BabelLicenseException>(() => BabelLicenseManager.Validate(typeof(LicensedWidget), new LicensedWidget()));
            Assert.Equal(status, e.Status);
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(LicensedWidget), new LicensedWidget()));
        }
    }
}
