using System.IO;

namespace Babel.Licensing
{
    /// <summary>A signature provider that writes its RSA key in PEM format.</summary>
    public interface ISignatureWriter
    {
        /// <summary>
        /// With publicKeyOnly false, the private key is written.
        /// </summary>
        void WritePem(string path, bool publicKeyOnly);

        void WritePem(Stream stream, bool publicKeyOnly);
    }

    /// <summary>A signature provider that holds RSA key material.</summary>
    public interface IRSAKeys
    {
        bool HasPublicKey { get; }

        bool HasPrivateKey { get; }

        /// <summary>The encoded key material (the private key when present, else the public key).</summary>
        byte[] KeyPair { get; set; }
    }

    /// <summary>A signature provider that can store its public key with the signature.</summary>
    public interface ISignatureKeyInfo
    {
        /// <summary>
        /// When false, an empty marker replaces the key, so readers keep their current key.
        /// </summary>
        bool GenerateKeyInfo { get; set; }
    }
}
