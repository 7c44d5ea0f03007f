/*
 * Tests RSA signing keys and XML license signatures. An XML signature is checked with the caller's
 * key rather than the key the document embeds. The tests also cover key conversion between
 * RSASignature, XmlDigitalSignature and RSA, export and import, and PEM output. Keys are loaded
 * from strong-name public key blobs, .snk files and named CSP key containers. NewKey makes a fresh
 * pair, PublicVerifier builds an XML verifier holding only a key's public half, and PemBody writes
 * a PEM file and returns its body.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Babel.Licensing;
using Xunit;

namespace ZalreFen.SmartField.Tests
{
    public class SignatureTests
    {
        /// <summary>
        /// A fixed payload shared by the signature checks; one changed letter of it must fail
        /// verification.
        /// </summary>
        static readonly byte[] Data = Encoding.UTF8.GetBytes("license data");

        static RSASignature NewKey()
        {
            var key = new RSASignature();
            key.CreateKeyPair();
            return key;
        }

        static XmlDigitalSignature PublicVerifier(RSASignature key)
        {
            // ExportKeys(true) exports only the public key, as
            // RSASignature_KeysRoundTrip_AndWritePem asserts, so this verifier cannot sign.
            return new XmlDigitalSignature(RSASignature.FromKeys(key.ExportKeys(true)).ToRSA());
        }

        // The key that verifies is the caller's, not the one a (re-signed) document carries.
        [Fact]
        public void XmlDigitalSignature_VerifiesWithCallersKey_NotTheEmbeddedOne()
        {
            RSASignature forger = NewKey();
            // GenerateKeyInfo makes the signed XML carry the signer's public key, which
            // CreateFromSignedXml later loads.
            XmlDigitalSignature signer = forger.ToXmlDigitalSignature();
            signer.GenerateKeyInfo = true;
            signer.LoadXml("<LicenseSet><License Id=\"L\" /></LicenseSet>");
            signer.Sign();
            var sw = new StringWriter();
            // Serializes the signed document to text, the form a caller receives.
            using (var w = System.Xml.XmlWriter.Create(sw))
                signer.WriteXml(w);
            string text = sw.ToString();

            // The document's own key verifies it...
            XmlDigitalSignature fromDoc = XmlDigitalSignature.CreateFromSignedXml(text);
            // CreateFromSignedXml takes its key from the document itself, so only the public key
            // is present.
            Assert.True(fromDoc.VerifySignature());
            Assert.False(fromDoc.HasPrivateKey);
            // ...and is the signer's key: a conversion back to RSASignature checks the signer's data signature.
            Assert.True(fromDoc.ToRSASignature().VerifyData(Data, forger.SignData(Data)));

            // A caller holding another key refuses it.
            XmlDigitalSignature verifier = PublicVerifier(NewKey());
            verifier.LoadXml(text);
            Assert.False(verifier.VerifySignature());
        }

        [Fact]
        public void XmlDigitalSignature_KeysConvertBothWays()
        {
            RSASignature key = NewKey();
            // The new 1024-bit provider is replaced at once by the key's pair through KeyPair, so
            // both objects then hold the same private key.
            var xml = new XmlDigitalSignature(new RSACryptoServiceProvider(1024));
            xml.KeyPair = key.KeyPair;
            Assert.True(xml.HasPrivateKey);
            Assert.True(key.VerifyData(Data, xml.ToRSASignature().SignData(Data)));
            Assert.Equal(key.ExportKeys(true), xml.ToRSASignature().ExportKeys(true));
            // Signing through the ISignatureProvider interface of an XmlDigitalSignature throws
            // NotSupportedException; signing goes through ToRSASignature instead.
            Assert.Throws<NotSupportedException>(() => ((ISignatureProvider)xml).SignData(Data));
        }

        // Key pair creation, export/import round trip, PEM.
        [Fact]
        public void RSASignature_KeysRoundTrip_AndWritePem()
        {
            RSASignature key = NewKey();
            // A key pair created without a size is 1024 bits.
            Assert.Equal(1024, key.KeySize);
            byte[] signature = key.SignData(Data);

            RSASignature publicOnly = RSASignature.FromKeys(key.ExportKeys(true));
            Assert.False(publicOnly.HasPrivateKey);
            Assert.True(publicOnly.VerifyData(Data, signature));
            Assert.False(publicOnly.VerifyData(Encoding.UTF8.GetBytes("license datA"), signature));
            Assert.Throws<InvalidOperationException>(() => publicOnly.SignData(Data));

            var imported = new RSASignature();
            // ExportKeys(false) includes the private key, so the imported key signs data that the
            // earlier public-only copy verifies.
            imported.ImportKeys(key.ExportKeys(false));
            Assert.True(imported.HasPrivateKey);
            Assert.True(publicOnly.VerifyData(Data, imported.SignData(Data)));
            // A string that is not a key gives InvalidOperationException here, while
            // ECDsaSignature.FromKeys throws ArgumentException for the same case.
            Assert.Throws<InvalidOperationException>(() => RSASignature.FromKeys("AAAA"));

            // Each export string equals the PEM body with line breaks removed: the public key
            // under "PUBLIC KEY" and the full pair under "RSA PRIVATE KEY".
            Assert.Equal(key.ExportKeys(true), PemBody(key, true, "PUBLIC KEY"));
            Assert.Equal(key.ExportKeys(false), PemBody(key, false, "RSA PRIVATE KEY"));
        }

        static string PemBody(RSASignature key, bool publicOnly, string label)
        {
            // The finally block deletes the temporary file even when an assertion inside fails.
            string path = Path.GetTempFileName();
            try
            {
                key.WritePem(path, publicOnly);
                string[] lines = File.ReadAllLines(path);
                Assert.Equal("-----BEGIN " + label + "-----", lines.First());
                Assert.Equal("-----END " + label + "-----", lines.Last());
                // Drops the BEGIN and END lines and joins the body lines, undoing the PEM line
                // wrapping.
                return string.Concat(lines.Skip(1).Take(lines.Length - 2));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RSASignature_FromStrongNamePublicKey()
        {
            var rsa = new RSACryptoServiceProvider(1024);
            // ExportCspBlob(false) exports only the public key blob.
            byte[] blob = rsa.ExportCspBlob(false);
            blob[5] = 0x24; // CALG_RSA_SIGN, as in a strong name
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Prefixes the blob with two 32-bit values and its length, the layout
            // FromStrongNamePublicKey reads before the key blob.
            w.Write(0x2400u);
            w.Write(0x8004u);
            w.Write(blob.Length);
            w.Write(blob);

            RSASignature sn = RSASignature.FromStrongNamePublicKey(ms.ToArray());
            Assert.False(sn.HasPrivateKey);
            Assert.Equal(1024, sn.KeySize);
            // The loaded key verifies a signature made by the original provider, so the parsed
            // modulus and exponent are right.
            Assert.True(sn.VerifyData(Data, new RSASignature(rsa).SignData(Data)));

            // The ECMA placeholder key is not an RSA key.
            byte[] ecma = { 0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 0, 0, 0, 0, 0, 0 };
            Assert.Throws<InvalidOperationException>(() => RSASignature.FromStrongNamePublicKey(ecma));
        }

        // .snk files hold a CSP private key blob; sn.exe writes it with the signature algorithm id (0x24).
        [Theory]
        [InlineData(0xA4)]
        [InlineData(0x24)]
        public void RSASignature_CreateFromKeyFile_Snk(byte keyAlgorithm)
        {
            var rsa = new RSACryptoServiceProvider(1024);
            // A private key blob loads whether byte 5 holds 0xA4 or 0x24.
            byte[] blob = rsa.ExportCspBlob(true);
            blob[5] = keyAlgorithm;
            string path = Path.GetTempFileName() + ".snk";
            File.WriteAllBytes(path, blob);
            try
            {
                // Both RSASignature and XmlDigitalSignature must load the same file with its
                // private key.
                RSASignature key = RSASignature.CreateFromKeyFile(path);
                Assert.True(key.HasPrivateKey);
                Assert.True(new RSASignature(rsa).VerifyData(Data, key.SignData(Data)));
                Assert.True(XmlDigitalSignature.CreateFromKeyFile(path).HasPrivateKey);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RSASignature_CreateFromKeyFile_Errors()
        {
            // A random file name makes sure the path does not exist.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".snk");
            Assert.Throws<InvalidOperationException>(() => RSASignature.CreateFromKeyFile(missing));
            // "key.pfx" is refused with ArgumentException without needing the file, while a
            // missing .snk path gives InvalidOperationException.
            Assert.Throws<ArgumentException>(() => RSASignature.CreateFromKeyFile("key.pfx"));
            Assert.Throws<ArgumentNullException>(() => RSASignature.CreateFromKeyFile(null));
        }

        [Fact]
        public void RSASignature_CreateFromKeyContainer()
        {
            string name = "SignatureTests-" + Guid.NewGuid().ToString("N");
            var parameters = new CspParameters(1) { KeyContainerName = name, Flags = CspProviderFlags.UseMachineKeyStore, KeyNumber = 2 };
            // PersistKeyInCsp keeps the key in the named machine container, so
            // CreateFromKeyContainer can open it by name.
            var rsa = new RSACryptoServiceProvider(1024, parameters) { PersistKeyInCsp = true };
            try
            {
                RSASignature key = RSASignature.CreateFromKeyContainer(name);
                Assert.True(key.HasPrivateKey);
                Assert.True(new RSASignature(rsa).VerifyData(Data, key.SignData(Data)));
            }
            finally
            {
                // Turning off persistence before Clear removes the container. Opening it afterward
                // throws CryptographicException, which the last assertion expects.
                rsa.PersistKeyInCsp = false;
                rsa.Clear();
            }
            Assert.Throws<CryptographicException>(() => RSASignature.CreateFromKeyContainer(name));
        }
    }
}
