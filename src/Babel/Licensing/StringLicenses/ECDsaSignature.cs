using System;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace Babel.Licensing
{
    /// <summary>
    ///   The sizes of the elliptic curves an <see cref="ECDsaSignature" /> signs with (the SEC "secp...r1" curves).
    /// </summary>
    public enum ECDsaKeySize
    {
        /// <summary>
        /// Each value is a field size in bits and names the curve "secp&lt;size&gt;r1". FromKeys
        /// maps a key's field size back onto these values.
        /// </summary>
        KeySize112bit = 112,
        KeySize128bit = 128,
        KeySize160bit = 160,
        KeySize192bit = 192,
        KeySize224bit = 224,
        KeySize256bit = 256,
        KeySize384bit = 384,
        KeySize521bit = 521
    }

    /// <summary>
    ///   Signs with ECDSA over a named SEC curve and SHA-256; a signature is r and s side by side, each as long as the curve order.
    ///   The keys are written as Base64 text: the public key as a SubjectPublicKeyInfo, the private key as a PrivateKeyInfo.
    /// </summary>
    public sealed class ECDsaSignature : ISignatureProvider
    {
        private readonly ECDsaKeySize _keySize;

        private ECPublicKeyParameters _publicKey;

        private ECPrivateKeyParameters _privateKey;

        /// <summary>
        ///   Initialises a signature provider without keys on the 112-bit curve.
        /// </summary>
        public ECDsaSignature()
            : this(ECDsaKeySize.KeySize112bit)
        {
        }

        /// <summary>
        ///   Initialises a signature provider without keys on the curve of the specified size.
        /// </summary>
        public ECDsaSignature(ECDsaKeySize keySize)
        {
            // This call only checks the size, so an undefined size throws before it is stored.
            CurveOid(keySize);
            _keySize = keySize;
        }

        public string AlgorithmName
        {
            get { return "ECDSA"; }
        }

        /// <summary>
        ///   Gets the public key as Base64 text, or <see langword="null" /> when there is no key.
        /// </summary>
        public string PublicKey
        {
            get
            {
                if (_publicKey == null)
                    return null;

                return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_publicKey).GetDerEncoded());
            }
        }

        /// <summary>
        ///   Gets the private key as Base64 text, or <see langword="null" /> when there is no private key.
        /// </summary>
        public string PrivateKey
        {
            get
            {
                if (_privateKey == null)
                    return null;

                return Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(_privateKey).GetDerEncoded());
            }
        }

        /// <summary>
        ///   Creates a signature provider from keys written by <see cref="PublicKey" /> and <see cref="PrivateKey" />.
        ///   Without a private key it can only verify; without a public key, the public key is worked out from the private one.
        /// </summary>
        /// <exception cref="ArgumentNullException">Both keys are <see langword="null" /> or empty.</exception>
        /// <exception cref="ArgumentException">A key is not an ECDSA key of a known curve, or the keys are not a pair.</exception>
        public static ECDsaSignature FromKeys(string publicKey, string privateKey)
        {
            // Only both keys missing is an error. Either key alone is enough.
            if (string.IsNullOrEmpty(publicKey) && string.IsNullOrEmpty(privateKey))
                throw new ArgumentNullException("publicKey");

            ECPublicKeyParameters pub = null;
            ECPrivateKeyParameters priv = null;
            try
            {
                if (!string.IsNullOrEmpty(publicKey))
                    pub = (ECPublicKeyParameters)PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));

                if (!string.IsNullOrEmpty(privateKey))
                    priv = (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey));
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is IOException || e is ArgumentException || e is SecurityUtilityException)
            {
                // A key that is not Base64, does not parse, or is another kind of key ends up as
                // this ArgumentException.
                throw new ArgumentException("The key is not an ECDSA key.", e);
            }

            if (priv != null)
            {
                // The public point is G·d. Points are compared normalised, because equal points
                // can have different projective coordinates.
                ECPoint q = priv.Parameters.G.Multiply(priv.D).Normalize();
                // A derived public key takes the private key's curve identifier, so the
                // named-curve check below applies to it.
                if (pub == null)
                    pub = new ECPublicKeyParameters("EC", q, priv.PublicKeyParamSet);
                else if (!pub.Parameters.Equals(priv.Parameters) || !pub.Q.Normalize().Equals(q))
                    throw new ArgumentException("The private key does not belong to the public key.", "privateKey");
            }

            // pub is always set here, because both keys missing has already thrown.
            int size = pub.Parameters.Curve.FieldSize;
            // A key on explicit parameters, or on another curve of the same field size such as
            // secp256k1, is rejected.
            if (!Enum.IsDefined(typeof(ECDsaKeySize), size) || pub.PublicKeyParamSet == null || !pub.PublicKeyParamSet.Equals(CurveOid((ECDsaKeySize)size)))
                throw new ArgumentException("The key is not on a curve an ECDsaSignature signs with.", "publicKey");

            ECDsaSignature signature = new ECDsaSignature((ECDsaKeySize)size);
            signature._publicKey = pub;
            signature._privateKey = priv;
            return signature;
        }

        /// <summary>
        ///   Creates a new key pair on the curve of this provider's size.
        /// </summary>
        public void CreateKeyPair()
        {
            ECKeyPairGenerator generator = new ECKeyPairGenerator("EC");
            // Generating from the curve identifier makes both keys carry the named curve, which
            // FromKeys requires.
            generator.Init(new ECKeyGenerationParameters(CurveOid(_keySize), new SecureRandom()));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            _publicKey = (ECPublicKeyParameters)pair.Public;
            _privateKey = (ECPrivateKeyParameters)pair.Private;
        }

        public byte[] SignData(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            if (_privateKey == null)
                throw new InvalidOperationException("The private key isn't present.");

            // The nonce is derived from the key and the hash, so signing the same data twice gives
            // the same signature.
            ECDsaSigner signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, _privateKey);
            // On curves whose order is shorter than 256 bits, the signer uses only the leftmost
            // bits of the hash.
            BigInteger[] rs = signer.GenerateSignature(Hash(data));
            int length = OrderLength(_privateKey.Parameters);
            // r and s are each left-padded to the order's byte length. On the 256-bit curve a
            // signature is 32 + 32 = 64 bytes, on the 521-bit curve 66 + 66 = 132.
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(length, rs[0]), BigIntegers.AsUnsignedByteArray(length, rs[1]));
        }

        public bool VerifyData(byte[] data, byte[] signature)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            if (signature == null)
                throw new ArgumentNullException("signature");

            if (_publicKey == null)
                throw new InvalidOperationException("The public key isn't present.");

            int length = OrderLength(_publicKey.Parameters);
            // A signature of the wrong length returns false instead of throwing.
            if (signature.Length != 2 * length)
                return false;

            // Verifying needs no nonce calculator.
            ECDsaSigner signer = new ECDsaSigner();
            signer.Init(false, _publicKey);
            return signer.VerifySignature(Hash(data), new BigInteger(1, signature, 0, length), new BigInteger(1, signature, length, length));
        }

        private static byte[] Hash(byte[] data)
        {
            Sha256Digest digest = new Sha256Digest();
            byte[] hash = new byte[digest.GetDigestSize()];
            digest.BlockUpdate(data, 0, data.Length);
            digest.DoFinal(hash, 0);
            return hash;
        }

        private static int OrderLength(ECDomainParameters parameters)
        {
            // The order's length in whole bytes: a 521-bit order gives 66.
            return (parameters.N.BitLength + 7) / 8;
        }

        private static DerObjectIdentifier CurveOid(ECDsaKeySize keySize)
        {
            if (!Enum.IsDefined(typeof(ECDsaKeySize), keySize))
                throw new ArgumentOutOfRangeException("keySize");

            // For example, 256 gives "secp256r1".
            return SecNamedCurves.GetOid("secp" + (int)keySize + "r1");
        }
    }
}
