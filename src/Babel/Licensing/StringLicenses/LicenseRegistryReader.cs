using System;
using Babel.Licensing;

/// <summary>
/// Checks the signature of license data with a public key written by <see cref="ECDsaSignature.PublicKey"/>.
/// </summary>
internal sealed class LicenseRegistryReader
{
    /// <summary>
    /// Verifies that <paramref name="signature"/> is the ECDSA signature of <paramref name="data"/> for the public key.
    /// </summary>
    public bool VerifySignature(string publicKey, byte[] data, byte[] signature)
    {
        if (publicKey == null)
            throw new ArgumentNullException("publicKey");

        // Only the public key is given, which is all verification needs. A null key throws before
        // anything is parsed.
        return ECDsaSignature.FromKeys(publicKey, null).VerifyData(data, signature);
    }
}
