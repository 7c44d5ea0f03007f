/*
 * Signs and verifies a whole XML document with an enveloped XML-DSig signature made with an RSA
 * key, and exports that key as PEM. A document is loaded through LoadXml or CreateFromSignedXml.
 * Sign then appends a ds:Signature element to its root, and VerifySignature checks the first such
 * element found in it. The key comes from a constructor, the KeyPair setter, a key file or
 * container, or the RSAKeyValue clause of a loaded signature's KeyInfo. Sign, VerifySignature and
 * WriteXml all need a loaded document and throw InvalidOperationException until one exists.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Babel.Licensing
{
	public class XmlDigitalSignature : ISignatureProvider, ISignatureWriter, IRSAKeys, ISignatureKeyInfo
	{
		/// <summary>
		/// This XML-DSig namespace URI is reported as AlgorithmName and is also bound to the ds
		/// prefix when searching for signature elements.
		/// </summary>
		internal static readonly string DefaultAlgorithmName = "http://www.w3.org/2000/09/xmldsig#";

		private XmlDocument signedDoc;

		private XmlElement signature;

		/// <summary>
		/// Empty until a signature is computed, or until one is read from signed XML; each
		/// CreateSignature call overwrites it.
		/// </summary>
		private byte[] signatureValue;

		private RSA rsa;

		private bool generateKeyInfo;

		public RSA RSA {
			get {
				return rsa;
			}
			set {
				rsa = value;
			}
		}

		public bool GenerateKeyInfo {
			get {
				return generateKeyInfo;
			}
			set {
				generateKeyInfo = value;
			}
		}

		public byte[] SignatureValue {
			get {
				return signatureValue;
			}
		}

		/// <summary>
		/// Only Sign and CreateFromSignedXml set the signature element; LoadXml leaves it
		/// unchanged, so this can stay empty after loading a signed document.
		/// </summary>
		internal string SignatureXml {
			get {
				if (signature == null) {
					return string.Empty;
				}
				return signature.OuterXml;
			}
		}

		public XmlDigitalSignature(RSA rsa) {
			if (rsa == null) {
				throw new ArgumentNullException("rsa");
			}

			this.rsa = rsa;
			this.signatureValue = new byte[0];
		}

		public XmlDigitalSignature(RSA rsa, bool generateKeyInfo) {
			if (rsa == null) {
				throw new ArgumentNullException("rsa");
			}

			this.rsa = rsa;
			this.signatureValue = new byte[0];
			this.GenerateKeyInfo = generateKeyInfo;
		}

		/// <summary>
		/// No null checks here, because CreateFromSignedXml passes a null key when the signature's
		/// KeyInfo holds no RSA key.
		/// </summary>
		internal XmlDigitalSignature(XmlDocument signedDoc, XmlElement signature, RSA rsa, byte[] signatureValue) {
			this.signedDoc = signedDoc;
			this.signature = signature;
			this.rsa = rsa;
			this.signatureValue = signatureValue;
		}

		public string AlgorithmName {
			get {
				return XmlDigitalSignature.DefaultAlgorithmName;
			}
		}

		byte[] ISignatureProvider.SignData(byte[] data) {
			throw new NotSupportedException("XML does not support this method. Call XmlDigitalSignature.Sign instead.");
		}

		/// <summary>
		/// Both arguments are ignored; the loaded document is checked against the current key
		/// instead.
		/// </summary>
		bool ISignatureProvider.VerifyData(byte[] data, byte[] signature) {
			return this.VerifySignature();
		}

		public void WritePem(string path, bool publicKeyOnly) {
			if (path == null) {
				throw new ArgumentNullException("path");
			}
			if (path.Length == 0) {
				throw new ArgumentException("'' is not a legal path.");
			}
			using (StreamWriter writer = new StreamWriter(path)) {
				this.WritePem(writer, publicKeyOnly);
			}
		}

		public void WritePem(Stream stream, bool publicKeyOnly) {
			if (stream == null) {
				throw new ArgumentNullException("stream");
			}
			// Disposing the StreamWriter also closes the caller's stream.
			using (StreamWriter writer = new StreamWriter(stream)) {
				this.WritePem(writer, publicKeyOnly);
			}
		}

		private void WritePem(TextWriter writer, bool publicKeyOnly) {
			RSA rsa = RSA;
			if (rsa == null) {
				throw new InvalidOperationException("RSA is not set.");
			}

			PemWriter pemWriter = new PemWriter(writer);

			// The private branch exports the key's private parameters, so it fails for a key
			// without them.
			if (publicKeyOnly) {
				RsaKeyParameters publicKey = DotNetUtilities.GetRsaPublicKey(rsa);
				pemWriter.WriteObject(new MiscPemGenerator(publicKey));
			} else {
				AsymmetricCipherKeyPair keyPair = DotNetUtilities.GetRsaKeyPair(rsa);
				pemWriter.WriteObject(new MiscPemGenerator(keyPair.Private));
			}
		}

		public bool HasPublicKey {
			get {
				RSA rsa = RSA;

				if (rsa != null) {
					// A temporary RSASignature wrapper over the current key gives the answer; with
					// no key set the result is false.
					return (new RSASignature(rsa)).HasPublicKey;
				} else {
					return false;
				}
			}
		}

		public bool HasPrivateKey {
			get {
				RSA rsa = RSA;

				if (rsa != null) {
					return (new RSASignature(rsa)).HasPrivateKey;
				} else {
					return false;
				}
			}
		}

		public byte[] KeyPair {
			get {
				RSA rsa = RSA;

				if (rsa != null) {
					return (new RSASignature(rsa)).KeyPair;
				}
				return null;
			}
			// Replaces the current key with one rebuilt from the given bytes.
			set {
				if (value == null) {
					throw new ArgumentNullException("value");
				}

				RSASignature signature = new RSASignature();
				signature.KeyPair = value;

				this.rsa = signature.ToRSA();
			}
		}

		/// <summary>
		/// Throws unless a ds:Signature element exists somewhere in the document. The key is read
		/// from that signature's KeyInfo and may be null.
		/// </summary>
		public static XmlDigitalSignature CreateFromSignedXml(string xml) {
			if (xml == null) {
				throw new ArgumentNullException("xml");
			}

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);

			XmlElement signature = GetSignatureElement(doc.DocumentElement);
			if (signature == null) {
				throw new ArgumentException("Not an XML digital signature.");
			}

			SignedXml signedXml = new SignedXml();
			signedXml.LoadXml(signature);

			RSA rsa = GetRsa(signedXml);

			return new XmlDigitalSignature(doc, signature, rsa, signedXml.SignatureValue);
		}

		public static XmlDigitalSignature CreateFromKeyFile(string keyFile, SecureString password = null) {
			if (keyFile == null) {
				throw new ArgumentNullException("keyFile");
			}

			using (PfxCertificateLoader loader = new PfxCertificateLoader()) {
				return new XmlDigitalSignature((RSA)loader.GetRsaProvider(keyFile, null, password));
			}
		}

		public static XmlDigitalSignature CreateFromKeyContainer(string container) {
			if (container == null) {
				throw new ArgumentNullException("container");
			}

			using (PfxCertificateLoader loader = new PfxCertificateLoader()) {
				return new XmlDigitalSignature((RSA)loader.GetRsaProvider(null, container, null));
			}
		}

		public RSASignature ToRSASignature() {
			return new RSASignature(RequireRSA());
		}

		public void LoadXml(string xml) {
			if (xml == null) {
				throw new ArgumentNullException("xml");
			}

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);

			XmlElement signature = GetSignatureElement(doc.DocumentElement);

			this.signedDoc = doc;

			// A document without a signature is still kept, so it can be signed afterwards.
			if (signature == null) {
				return;
			}

			SignedXml signedXml = new SignedXml();
			signedXml.LoadXml(signature);

			// A key that is already set wins, so a key embedded in the document is used only when
			// none was supplied.
			this.rsa = this.rsa ?? GetRsa(signedXml);
		}

		public void Sign() {
			XmlElement root = this.RequireSignedDoc();
			// An empty XPath adds no XPath transform, so the whole document is signed.
			this.signature = this.CreateSignature(root, string.Empty);
		}

		public bool VerifySignature() {
			RSA rsa = this.RequireRSA();
			XmlElement doc = this.RequireSignedDoc();
			// A document with no signature gives false rather than an exception.
			XmlElement sig = GetSignatureElement(doc);
			if (sig == null) {
				return false;
			}

			// Building SignedXml over the root element lets the empty reference URI resolve to
			// this document.
			SignedXml signedXml = new SignedXml(doc);
			signedXml.LoadXml(sig);
			return signedXml.CheckSignature(rsa);
		}

		public void WriteXml(XmlWriter writer) {
			if (writer == null) {
				throw new ArgumentNullException("writer");
			}

			this.RequireSignedDoc().WriteTo(writer);
		}

		private RSA RequireRSA() {
			RSA rsa = this.RSA;
			if (rsa == null) {
				throw new InvalidOperationException("RSA is not set.");
			}

			return rsa;
		}

		private XmlElement RequireSignedDoc() {
			if (this.signedDoc == null) {
				throw new InvalidOperationException("No signed document has been loaded.");
			}

			// Callers get the root element, not the XmlDocument itself.
			return this.signedDoc.DocumentElement;
		}

		private XmlElement ReSign(XmlElement doc, string xPath) {
			XmlElement currentSign = GetSignatureElement(doc);
			// RemoveChild only succeeds when the signature found is a direct child of doc.
			// GetSignatureElement searches the whole document, so a nested signature makes this
			// throw.
			if (currentSign != null) {
				doc.RemoveChild(currentSign);
			}

			return this.CreateSignature(doc, xPath);
		}

		private XmlElement CreateSignature(XmlElement doc, string xPath) {
			RSA rsa = this.RequireRSA();

			SignedXml signedXml = new SignedXml(doc);
			// Inclusive C14N without comments, which is the SignedXml default URL.
			signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
			signedXml.SigningKey = rsa;

			Reference reference = new Reference();
			// An empty URI references the whole document that contains the signature.
			reference.Uri = "";
			if (xPath != null && xPath.Length > 0) {
				reference.AddTransform(GetXPathTransform(xPath));
			}

			// The enveloped transform leaves the signature element out of the digest, so appending
			// it afterwards keeps the digest valid. Transforms run in the order they are added, so
			// any XPath filter applies first.
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform(false));
			signedXml.AddReference(reference);

			// Embedding the public key lets GetRsa recover it when this XML is loaded later.
			if (this.GenerateKeyInfo) {
				KeyInfo keyInfo = new KeyInfo();
				keyInfo.AddClause(new RSAKeyValue(rsa));
				signedXml.KeyInfo = keyInfo;
			}

			signedXml.ComputeSignature();

			XmlElement signature = signedXml.GetXml();
			doc.AppendChild(signature);

			this.signatureValue = signedXml.SignatureValue;
			return signature;
		}

		private static XmlElement GetSignatureElement(XmlElement doc) {
			XmlNamespaceManager manager = new XmlNamespaceManager(doc.OwnerDocument.NameTable);
			manager.AddNamespace("ds", XmlDigitalSignature.DefaultAlgorithmName);
			// The leading // searches the whole owner document, not just doc's subtree, and
			// returns the first match in document order, or null if there is none.
			return (XmlElement)doc.SelectSingleNode("//ds:Signature", manager);
		}

		private static XmlDsigXPathTransform GetXPathTransform(string xPath) {
			XmlDocument doc = new XmlDocument();
			XmlElement xpathElement = doc.CreateElement("XPath");
			xpathElement.InnerText = xPath;

			XmlDsigXPathTransform transform = new XmlDsigXPathTransform();
			// The transform is loaded from the nodes under a throwaway XPath element whose text is
			// the expression.
			transform.LoadInnerXml(xpathElement.SelectNodes(".//node()"));
			return transform;
		}

		private static RSA GetRsa(SignedXml signedXml) {
			RSA key = null;
			if (signedXml.KeyInfo != null) {
				// The first RSAKeyValue clause is used and other clause types are skipped. The
				// result is null when no RSAKeyValue clause exists or when there is no KeyInfo.
				foreach (object clause in signedXml.KeyInfo) {
					if (clause is RSAKeyValue) {
						key = ((RSAKeyValue)clause).Key;
						break;
					}
				}
			}

			return key;
		}
	}
}
