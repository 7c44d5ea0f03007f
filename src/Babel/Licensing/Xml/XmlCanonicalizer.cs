using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace Babel.Licensing
{
    /// <summary>
    /// Turns a license set into the bytes its signature covers: the document without its Signature element,
    /// in canonical XML (C14N, without comments). A signed license text and the builder's unsigned document
    /// give the same bytes; whitespace between elements does not count.
    /// </summary>
    internal sealed class XmlCanonicalizer
    {
        /// <summary>Canonicalizes a license text (signed or not).</summary>
        public byte[] Canonicalize(string xml)
        {
            if (xml == null)
                throw new ArgumentNullException("xml");

            // The signature element is removed from this freshly parsed copy, so no caller object
            // is touched.
            return CanonicalizeUnsigned(XDocument.Parse(xml, LoadOptions.None));
        }

        /// <summary>Canonicalizes a license document; the document itself is left unchanged.</summary>
        public byte[] Canonicalize(XDocument document)
        {
            if (document == null)
                throw new ArgumentNullException("document");

            // Round-tripping through unformatted text gives a copy that the removal cannot affect,
            // and it drops indentation.
            return CanonicalizeUnsigned(XDocument.Parse(document.ToString(SaveOptions.DisableFormatting), LoadOptions.None));
        }

        private static byte[] CanonicalizeUnsigned(XDocument document)
        {
            XElement signature = SignedLicenseDocument.FindSignature(document.Root);
            if (signature != null)
                signature.Remove();

            XmlDocument xml = new XmlDocument();
            // Dropping insignificant whitespace makes indented and single-line texts canonicalize
            // to the same bytes.
            xml.PreserveWhitespace = false;
            using (XmlReader reader = document.CreateReader())
                xml.Load(reader);

            // Passing false excludes comments, so adding or removing comments never changes the
            // signed bytes.
            XmlDsigC14NTransform transform = new XmlDsigC14NTransform(false);
            transform.LoadInput(xml);
            using (Stream output = (Stream)transform.GetOutput(typeof(Stream)))
            using (MemoryStream bytes = new MemoryStream())
            {
                output.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
