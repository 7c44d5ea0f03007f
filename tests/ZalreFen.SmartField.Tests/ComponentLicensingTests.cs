/*
 * Checks that Babel component licensing refuses LicensedWidget and its subclass when the licence
 * file is missing or is not a licence, both through BabelLicenseManager and through
 * System.ComponentModel's LicenseManager. Each test points the static
 * FileLicenseProvider.LicenseFile at a new temporary file and registers a provider that verifies
 * with PublicKey. Dispose restores the earlier path and deletes the file.
 */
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

    /// <summary>FileLicenseProvider.LicenseFile is static and ZalreFenLicensing sets it too: run with those tests, alone.</summary>
    [Collection("ZalreFenLicensing")]
    public class ComponentLicensingTests : IDisposable
    {
        static readonly RSASignature Key = XmlLicenseTests.NewKey();
        /// <summary>
        /// The provider verifies with this key, which is rebuilt from Key's exported keys.
        /// </summary>
        internal static readonly RSASignature PublicKey = RSASignature.FromKeys(Key.ExportKeys(true));
        /// <summary>
        /// GetTempFileName creates an empty file, so the missing-file row has to delete it
        /// explicitly.
        /// </summary>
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

        public static TheoryData<string, LicenseStatus> BadFiles()
        {
            return new TheoryData<string, LicenseStatus>
            {
                { null, LicenseStatus.ComponentNotLicensed },
                { "not a license", LicenseStatus.BadLicenseFormat },
            };
        }

        // No file or a bad file: not licensed.
        [Theory]
        [MemberData(nameof(BadFiles))]
        public void BadLicenseFile_NotLicensed(string content, LicenseStatus status)
        {
            // Deleting the file gives ComponentNotLicensed, while any text that is not a licence
            // gives BadLicenseFormat.
            if (content == null)
                File.Delete(file);
            else
                File.WriteAllText(file, content);

            Assert.False(BabelLicenseManager.IsLicensed(typeof(LicensedWidget)));
            // Checked through the subclass, which carries no LicenseProvider attribute of its own.
            Assert.False(BabelLicenseManager.IsValid(typeof(DerivedWidget)));
            var e = Assert.Throws<BabelLicenseException>(() => BabelLicenseManager.Validate(typeof(LicensedWidget), new LicensedWidget()));
            Assert.Equal(status, e.Status);
            // The standard LicenseManager also refuses, because the attribute names
            // FileLicenseProvider.
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(LicensedWidget), new LicensedWidget()));
        }
    }
}
