using System;
using System.IO;
using System.Xml;
using Babel.Licensing;
using SysCrypto = System.Security.Cryptography;
using SecureString = System.Security.SecureString;
using Babel.Properties;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
namespace Babel.Licensing
{
	/// <summary>
	/// Represents a RSA signature provider.
	/// </summary>
	public sealed class RSASignature :
		ISignatureProvider,
		ILicenseSerializable,
		ISignatureWriter,
		IRSAKeys,
		ISignatureKeyInfo
	{
		/// <summary>
		/// Class to store the public and private key parameters.
		/// </summary>
		internal sealed class KeyHolder
		{
			/// <summary>
			/// Contains the public key parameters.
			/// </summary>
			public RsaKeyParameters PublicKey;

			/// <summary>
			/// Contains the private key parameters.
			/// </summary>
			public RsaPrivateCrtKeyParameters PrivateKey;

			/// <summary>
			/// Initializes a new instance of the <see cref="KeyHolder"/> class by
			/// using the specified parameters.
			/// </summary>
			/// <param name="keyPair">A <see cref="AsymmetricCipherKeyPair"/> object that
			/// specifies the public and private key parameters.</param>
			public KeyHolder(AsymmetricCipherKeyPair keyPair)
			{
				// The casts throw InvalidCastException unless the pair holds an RSA public key and
				// an RSA CRT private key.
				this.PublicKey = ((RsaKeyParameters)keyPair.Public);
				this.PrivateKey = ((RsaPrivateCrtKeyParameters)keyPair.Private);
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="KeyHolder"/> class by
			/// using the specified parameters.
			/// </summary>
			/// <param name="privateKey">The private key.</param>
			public KeyHolder(RsaPrivateCrtKeyParameters privateKey)
			{
				// The public key is derived from the private key, so a holder built from a private
				// key alone can still verify signatures and export its public part.
				this.PublicKey = new RsaKeyParameters(
					false,
					privateKey.Modulus,
					privateKey.PublicExponent);
				this.PrivateKey = privateKey;
			}

			/// <summary>
			/// Initializes an instance of the <see cref="KeyHolder"/> class.
			/// </summary>
			/// <param name="publicKey">The public key.</param>
			public KeyHolder(RsaKeyParameters publicKey)
			{
				// PrivateKey stays null, so HasPrivateKey is false and SignData throws.
				this.PublicKey = publicKey;
			}

			/// <summary>
			/// Gets the size of the key.
			/// </summary>
			/// <returns>The size of the key in bits.</returns>
			public int GetKeySize()
			{
				// Both keys share one modulus, so the private one is read only when present; a
				// 1024-bit modulus gives 1024.
				return (PrivateKey != null ?
					PrivateKey.Modulus : PublicKey.Modulus).BitLength;
			}
		};

		/// <summary>
		/// keySize is the size requested for CreateKeyPair until a key is loaded; every import
		/// overwrites it with the loaded key's size.
		/// </summary>
		int keySize;
		KeyHolder keyPair;
		bool generateKeyInfo;

		/// <summary>
		/// Gets or sets the size of the key in bits
		/// </summary>
		/// <value>Size of the key.</value>
		/// <exception cref="ArgumentException">
		/// In the property set operation, the value is less than zero.
		/// </exception>
		public int KeySize
		{
			get
			{
				return keySize;
			}
			set
			{
				// Zero is accepted; only negative sizes are rejected.
				if(value < 0)
					throw new ArgumentOutOfRangeException("value");
				keySize = value;
			}
		}

		/// <summary>
		/// Specifies whether to store key information when serializing the instance.
		/// </summary>
		/// <value>Key information generate flag.</value>
		public bool GenerateKeyInfo
		{
			get
			{
				return generateKeyInfo;
			}
			set
			{
				generateKeyInfo = value;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the instance contains the public key.
		/// </summary>
		/// <returns>
		/// <b>true</b> if the instance contains public key parameters;
		/// otherwise, <b>false</b>.
		/// </returns>
		public bool HasPublicKey
		{
			get
			{
				return keyPair != null && keyPair.PublicKey != null;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the instance contains the private key.
		/// </summary>
		/// <value>
		/// <b>true</b> if the instance contains private key parameters; otherwise, <b>false</b>.
		/// </value>
		public bool HasPrivateKey
		{
			get
			{
				return keyPair != null && keyPair.PrivateKey != null;
			}
		}

		/// <summary>
		/// Gets or sets the encoded key material.
		/// </summary>
		/// <value>
		/// The encoded key material.
		/// </value>
		/// <exception cref="ArgumentNullException">
		/// In the property set operation, the value is <b>null</b>.
		/// </exception>
		/// <exception cref="ArgumentException">
		/// In the property set operation, the value is not valid key material.
		/// </exception>
		public byte[] KeyPair
		{
			// Returns the private key encoding when one is present, otherwise the public key
			// encoding.
			get { return ExportKeyPairMaterial(); }
			set
			{
				if(value == null)
					throw new ArgumentNullException("value");
				// Every import failure is reported as ArgumentException, and the original
				// exception is dropped.
				try
				{
					ImportKeyMaterial(value);
				}
				catch(Exception)
				{
					throw new ArgumentException("The key material is invalid.");
				}
			}
		}

		/// <summary>
		/// Creates an instance of <see cref="RSASignature"/> from the specified RSA key.
		/// </summary>
		/// <param name="rsaKey">The RSA key as a Base64 string.</param>
		/// <returns>An object of <see cref="RSASignature"/>.</returns>
		public static RSASignature FromKeys(string rsaKey)
		{
			RSASignature signature = new RSASignature();
			signature.ImportKeys(rsaKey); return signature;
		}

		/// <summary>
		/// Create an instance of <see cref="RSASignature"/> for verifying signatures from
		/// a strong name public key.
		/// </summary>
		/// <param name="publicKey">The public key material of a strong name.</param>
		/// <returns>An instance of <see cref="RSASignature"/>.</returns>
		public static RSASignature FromStrongNamePublicKey(byte[] publicKey)
		{
			if(publicKey == null)
				throw new ArgumentNullException("publicKey");

			// A blob with unexpected header values throws InvalidOperationException from the
			// StrongNamePublicKey constructor.
			StrongNamePublicKey strongNameKey = new StrongNamePublicKey(publicKey);

			// Sign 1 reads the bytes as a non-negative big-endian number, so a leading byte with
			// its top bit set is not read as negative.
			return new RSASignature(new
				KeyHolder(
				new RsaKeyParameters(false,
				new BigInteger(1,strongNameKey.Modulus),
				new BigInteger(1,strongNameKey.Exponent))));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RSASignature"/> class by
		/// using the specified parameters.
		/// </summary>
		/// <exception cref="ArgumentNullException">The <b>rsa</b> is <b>null</b>.
		/// </exception>
		public RSASignature(SysCrypto.RSA rsa)
		{
			ImportRSA(rsa);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RSASignature"/> class by
		/// using the specified parameters and also specifying whether to generate
		/// key information on serialization.
		/// </summary>
		/// <exception cref="ArgumentNullException">The <b>rsa</b> is <b>null</b>.
		/// </exception>
		public RSASignature(SysCrypto.RSA rsa, bool generateKeyInfo)
		{
			// Unlike the single-argument constructor, which leaves GenerateKeyInfo false, this one
			// sets it from the argument.
			ImportRSA(rsa);
			GenerateKeyInfo = generateKeyInfo;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RSASignature"/> class by
		/// using the specified size.
		/// </summary>
		/// <param name="keySize">Size of the key.</param>
		/// <exception cref="ArgumentException">
		/// The value is less than zero.
		/// </exception>
		public RSASignature(int keySize)
		{
			if(keySize < 0)
				throw new ArgumentOutOfRangeException("keySize");
			this.keySize = keySize;
			// The size constructors, including the parameterless one, turn key info on by default.
			GenerateKeyInfo = true;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RSASignature"/> class.
		/// </summary>
		public RSASignature() :
			this(1024)
		{
		}

		/// <summary>
		/// GenerateKeyInfo stays false here, and the key size comes from the supplied key.
		/// </summary>
		internal RSASignature(KeyHolder pair)
		{
			if(pair == null)
				throw new ArgumentNullException("pair");
			this.keyPair = pair;
			keySize = pair.GetKeySize();
		}

		/// <summary>
		/// Gets the name of the cryptographic algorithm.
		/// </summary>
		/// <value>The name of the cryptographic algorithm.</value>
		public string AlgorithmName
		{
			get { return Constants.RSAAlgorithmName; }
		}

		/// <summary>
		/// Creates a RSA key pair using the key size currently specified
		/// by the <see cref="RSASignature.KeySize"/> property.
		/// </summary>
		public void CreateKeyPair()
		{
			RsaKeyPairGenerator generator;
			RsaKeyGenerationParameters parameters;
			// The public exponent 3 and a prime-test certainty of 25 are fixed; keySize sets the
			// modulus length in bits.
			parameters = new RsaKeyGenerationParameters(
				BigInteger.ValueOf(3),
				new SecureRandom(),
				keySize,
				25);
			generator = new RsaKeyPairGenerator();
			generator.Init(parameters);
			// Replaces any key loaded or generated earlier.
			keyPair = new KeyHolder(generator.GenerateKeyPair());
		}

		/// <summary>
		/// Signs a collection of bytes using the specified asymmetric key
		/// algorithm and returns the resulting signature.
		/// </summary>
		/// <param name="data">The input data to sign.</param>
		/// <returns>The RSA signature for the specified data.</returns>
		/// <exception cref="ArgumentNullException">The <b>data</b> is <b>null</b>.</exception>
		/// <exception cref="InvalidOperationException">The object state does not contain
		/// key data of this instance required for signing.</exception>
		public byte[] SignData(byte[] data)
		{
			if(data == null)
				throw new ArgumentNullException("data");
			if(keyPair == null || keyPair.PrivateKey == null)
				throw new InvalidOperationException("The private key isn't present.");
			// PKCS#1 v1.5 with SHA-256; VerifyData must use the same digest, and a 1024-bit key
			// yields a 128-byte signature.
			RsaDigestSigner signer = new RsaDigestSigner(new Sha256Digest());
			signer.Init(true,keyPair.PrivateKey);
			signer.BlockUpdate(data, 0, data.Length);
			return signer.GenerateSignature();
		}

		/// <summary>
		/// Verifies the assocated signatures of the specified collection of data.
		/// </summary>
		/// <param name="data">Data to verify the signature of.</param>
		/// <param name="signature">The signature.</param>
		/// <returns><b>true</b> if the signature is valid; otherwise <b>false</b>.</returns>
		/// <exception cref="ArgumentNullException"><para>The <list type="bullet">
		/// <item>
		/// <description><b>data</b> is <b>null</b></description>
		/// </item>
		/// <item>
		/// <description><b>signature</b> is <b>null</b></description>
		/// </item>
		/// </list></para>
		/// </exception>
		/// <exception cref="InvalidOperationException">The object state does not contain
		/// key data of this instance required for verifying signatures.</exception>
		public bool VerifyData(byte[] data, byte[] signature)
		{
			if(data == null)
				throw new ArgumentNullException("data");
			if(signature == null)
				throw new ArgumentNullException("signature");
			if(keyPair == null || keyPair.PublicKey == null)
				throw new InvalidOperationException("The public key isn't present.");
			// The digest must match the one in SignData, or valid signatures fail to verify.
			RsaDigestSigner signer = new RsaDigestSigner(new Sha256Digest());
			signer.Init(false, keyPair.PublicKey);
			signer.BlockUpdate(data, 0, data.Length);
			return signer.VerifySignature(signature);
		}

		void ILicenseSerializable.Read(object context)
		{
			XmlReader reader;
			// Contexts that are neither an XmlReader nor a BinaryReader are ignored, and the
			// current key is kept.
			if((reader = context as XmlReader) != null)
				ReadXmlKey(reader);
			else if(context is BinaryReader)
				ReadBinaryKey((BinaryReader)context);
		}

		private void ReadBinaryKey(BinaryReader reader)
		{
			byte[] keyMaterial = null;
			// WriteBinaryKey writes a zero length when key info is off; in that case the current
			// key is left unchanged.
			int length = reader.ReadInt32();
			if(length <= 0)
				return;

			keyMaterial = reader.ReadBytes(length);
			ImportPublicKeyMaterial(keyMaterial);
		}

		private void ReadXmlKey(XmlReader reader)
		{
			byte[] keyMaterial = null;
			// Reads to the end of the reader; each matching element replaces the key, so the last
			// one wins.
			while(reader.Read())
			{
				if(reader.NodeType == XmlNodeType.Element &&
					reader.Name == Constants.RSAElementName)
				{
					keyMaterial = Convert.FromBase64String(reader.ReadElementContentAsString());
					// Only public key material is read back, matching what the write methods
					// store.
					ImportPublicKeyMaterial(keyMaterial);
				}
			}
		}

		void ILicenseSerializable.Write(object context)
		{
			XmlWriter writer;
			if((writer = context as XmlWriter) != null)
				WriteXmlKey(writer);
			else if(context is BinaryWriter)
				WriteBinaryKey((BinaryWriter)context);
		}

		private void WriteBinaryKey(BinaryWriter writer)
		{
			// Length-prefixed DER public key info; the zero written otherwise tells ReadBinaryKey
			// that no key follows.
			if(GenerateKeyInfo)
			{
				byte[] key = ExportKeyMaterial(true);
				writer.Write(key.Length);
				writer.Write(key);
			}
			else
				writer.Write(0);
		}

		private void WriteXmlKey(XmlWriter writer)
		{
			// With key info off, nothing is written, and ReadXmlKey then keeps the reader's
			// current key.
			if(!GenerateKeyInfo)
				return;
			byte[] keyMaterial = ExportKeyMaterial(true);
			writer.WriteElementString(Constants.RSAElementName,Convert.ToBase64String(keyMaterial));
		}

		/// <summary>
		/// Exports the key to PEM format.
		/// </summary>
		/// <param name="path">The pem file path.</param>
		/// <param name="publicKeyOnly">If true, export public key only; otherwise export both
		/// public and private key.</param>
		/// <exception cref="ArgumentNullException">The <b>path</b> is <b>null</b>.
		/// </exception>
		/// <exception cref="ArgumentException">The <b>path</b> is empty.
		/// </exception>
		public void WritePem(string path, bool publicKeyOnly)
		{
			if(path == null)
				throw new ArgumentNullException("path");
			if(path.Length == 0)
				throw new ArgumentException("Path is empty.");

			using(StreamWriter outFile = new StreamWriter(path))
				WritePemKey(outFile, publicKeyOnly);
		}

		/// <summary>
		/// Exports the key to PEM format.
		/// </summary>
		/// <param name="stream">The stream to write the key to.</param>
		/// <param name="publicKeyOnly">If true, export public key only; otherwise export both
		/// public and private key.</param>
		/// <exception cref="ArgumentNullException">The <b>stream</b> is <b>null</b>.
		/// </exception>
		public void WritePem(Stream stream, bool publicKeyOnly)
		{
			if(stream == null)
				throw new ArgumentNullException("stream");

			// Disposing the StreamWriter also closes the caller's stream.
			using(StreamWriter outFile = new StreamWriter(stream))
				WritePemKey(outFile, publicKeyOnly);
		}

		private void WritePemKey(TextWriter writer, bool publicKeyOnly)
		{
			PemWriter pemWriter = new PemWriter(writer);

			if(publicKeyOnly)
				pemWriter.WriteObject(new MiscPemGenerator(keyPair.PublicKey));
			else
				pemWriter.WriteObject(new MiscPemGenerator(keyPair.PrivateKey));
		}

		/// <summary>
		/// Converts this instance to an XmlDigitalSignature instance.
		/// </summary>
		public XmlDigitalSignature ToXmlDigitalSignature()
		{
			return new XmlDigitalSignature(this.ToRSA());
		}

		/// <summary>
		/// Exports the signature provider keys to string format.
		/// </summary>
		public string ExportKeys(bool publicKeyOnly)
		{
			// Base64 of either the DER public key info or the PKCS#1 private key; ImportKeys
			// accepts both forms.
			return Convert.ToBase64String(ExportKeyMaterial(publicKeyOnly));
		}

		/// <summary>
		/// Imports the specified string as RSA key and changes current key
		/// to specified key.
		/// </summary>
		/// <param name="rsaKey">The string containing the RSA key.</param>
		/// <exception cref="ArgumentNullException">The <b>rsaKey</b> is <b>null</b>.</exception>
		/// <exception cref="InvalidOperationException">The specified RSA key is invalid.</exception>
		public void ImportKeys(string rsaKey)
		{
			if(rsaKey == null)
				throw new ArgumentNullException("rsaKey");
			try
			{
				// Both malformed Base64 and unparsable key material end up as
				// InvalidOperationException.
				byte[] keyMaterial = Convert.FromBase64String(rsaKey);
				ImportKeyMaterial(keyMaterial);
			}
			catch(Exception)
			{
				throw new InvalidOperationException("The key material is invalid.");
			}
		}

		/// <summary>
		/// Imports RSA key to signature provider.
		/// </summary>
		/// <param name="rsa">A new RSA object.</param>
		public void ImportRSA(SysCrypto.RSA rsa)
		{
			if(rsa == null)
				throw new ArgumentNullException("rsa");

			try
			{
				// Reading the private parameters throws CryptographicException when the key has no
				// private part or cannot export it; only the public key is kept then.
				this.keyPair = new KeyHolder(DotNetUtilities.GetRsaKeyPair(rsa));
			}
			catch(SysCrypto.CryptographicException)
			{
				this.keyPair = new KeyHolder(DotNetUtilities.GetRsaPublicKey(rsa));
			}

			this.keySize = rsa.KeySize;
		}

		/// <summary>
		/// Converts this instance the RSA representation.
		/// </summary>
		/// <returns>An instance of <c>RSA</c> class.</returns>
		/// <exception cref="InvalidOperationException">Current signature provider doesn't contain key data.</exception>
		public SysCrypto.RSA ToRSA()
		{
			ValidateKeyState();

			// The private key is preferred so the returned RSA object can sign.
			if(this.keyPair.PrivateKey == null)
				return DotNetUtilities.ToRSA(keyPair.PublicKey);

			return DotNetUtilities.ToRSA(keyPair.PrivateKey);
		}

		/// <summary>
		/// Imports key pair from file and closes the file stream when the file is read.
		/// </summary>
		/// <param name="keyFile">The key file to import from.</param>
		/// <param name="password">Optional password to open the key file.</param>
		/// <returns>
		/// A <see cref="T:Babel.Licensing.RSASignature"/> instance.
		/// </returns>
		/// <exception cref="ArgumentNullException">The <b>keyFile</b> is <b>null</b>.</exception>
		public static RSASignature CreateFromKeyFile(string keyFile, SecureString password = null)
		{
			if(keyFile == null)
				throw new ArgumentNullException("keyFile");

			using(PfxCertificateLoader loader = new PfxCertificateLoader())
			{
				// The key parameters are copied out of the provider before the loader is disposed,
				// and Dispose may delete the container that was imported from a PFX.
				return new RSASignature((SysCrypto.RSA)loader.GetRsaProvider(keyFile, null, password));
			}
		}

		/// <summary>
		/// Imports key pair from key container and closes the container when the key
		/// is read.
		/// </summary>
		/// <param name="container">Name of the key container.</param>
		/// <returns>
		/// A <see cref="T:Babel.Licensing.RSASignature"/> instance.
		/// </returns>
		/// <exception cref="ArgumentNullException">The <b>container</b> is <b>null</b>.</exception>
		public static RSASignature CreateFromKeyContainer(string container)
		{
			if(container == null)
				throw new ArgumentNullException("container");

			using(PfxCertificateLoader loader = new PfxCertificateLoader())
				return new RSASignature((SysCrypto.RSA)loader.GetRsaProvider(null, container, null));
		}

		/// <summary>
		/// The private form is tried first, and any failure falls back to the public form; if that
		/// also fails, its exception propagates.
		/// </summary>
		private void ImportKeyMaterial(byte[] materialBlob)
		{
			try
			{
				ImportPrivateKeyMaterial(materialBlob);
			}
			catch(Exception)
			{
				ImportPublicKeyMaterial(materialBlob);
			}
		}

		private void ImportPublicKeyMaterial(byte[] materialBlob)
		{
			RsaKeyParameters key = (RsaKeyParameters)PublicKeyFactory.CreateKey(materialBlob);
			keyPair = new KeyHolder(key);
			keySize = keyPair.GetKeySize();
		}

		private void ImportPrivateKeyMaterial(byte[] materialBlob)
		{
			AsymmetricKeyParameter publicKey, privateKey;
			Asn1Sequence sequence = (Asn1Sequence)Asn1Object.FromByteArray(materialBlob);
			// A PKCS#1 private key sequence has 9 elements (version, n, e, d, p, q, dp, dq, qinv);
			// a public key info sequence has 2, so it is rejected here.
			if(sequence.Count != 9)
				throw new InvalidOperationException("The key material is invalid.");
			RsaPrivateKeyStructure structure = new RsaPrivateKeyStructure(sequence);
			privateKey = new RsaPrivateCrtKeyParameters(
				structure.Modulus,
				structure.PublicExponent,
				structure.PrivateExponent,
				structure.Prime1,
				structure.Prime2,
				structure.Exponent1,
				structure.Exponent2,
				structure.Coefficient);
			publicKey = new RsaKeyParameters(false, structure.Modulus, structure.PublicExponent);
			keyPair = new KeyHolder(new AsymmetricCipherKeyPair(publicKey, privateKey));
			keySize = keyPair.GetKeySize();
		}

		private void ValidateKeyState()
		{
			// Every holder with key material has a PublicKey, including one built from a private
			// key alone, so this check covers all loaded states.
			if(keyPair == null || keyPair.PublicKey == null)
				throw new InvalidOperationException(
					"This RSA signature instance doesn't have key information.");
		}

		private byte[] ExportKeyMaterial(bool publicKeyOnly)
		{
			ValidateKeyState();

			if(publicKeyOnly == true)
				return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(
					keyPair.PublicKey).GetDerEncoded();
			else
			{
				if(keyPair.PrivateKey == null)
					throw new InvalidOperationException("No private key is present.");
				// ParsePrivateKey strips the PKCS#8 wrapper, leaving the 9-element PKCS#1 form
				// that ImportPrivateKeyMaterial reads back.
				return PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.PrivateKey).ParsePrivateKey().GetEncoded();
			}
		}

		private byte[] ExportKeyPairMaterial()
		{
			ValidateKeyState();

			if(keyPair.PrivateKey != null)
				return PrivateKeyInfoFactory.CreatePrivateKeyInfo(keyPair.PrivateKey).ParsePrivateKey().GetEncoded();
			else
				return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(
					keyPair.PublicKey).GetDerEncoded();
		}
	}
}
