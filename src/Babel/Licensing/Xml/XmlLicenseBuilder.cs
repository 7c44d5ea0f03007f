using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Babel.Licensing
{
    /// <summary>
    /// LicenseBuilder using XML as the output format.
    /// </summary>
    public class XmlLicenseBuilder : ILicenseBuilder, ICreateCustomRestriction, ICreateCustomSignatureProvider, IReadableLicenseString
    {
        /// <summary>The signature provider.</summary>
        private ISignatureProvider signer;

        /// <summary>True when the signature provider was taken from a loaded license rather than supplied by the caller.</summary>
        private bool signerFromDocument = false;

        /// <summary>The license's we create.</summary>
        private List<ILicense> licenses;

        /// <summary>Signature for this XmlLicenseBuilder</summary>
        private byte[] signature = null;

        /// <summary>XML backing for the license file</summary>
        private XDocument licenseXml;

        /// <summary>
        /// Fires before a restriction is created by the LicenseManager
        /// </summary>
        public event EventHandler<CreateCustomRestrictionEventArgs> CreateCustomRestriction;

        /// <summary>
        /// Fires before an SignatureProvider is created by the LicenseManager
        /// </summary>
        public event EventHandler<CreateCustomSignatureProviderEventArgs> CreateCustomSignatureProvider;

        /// <summary>
        /// Signature Provider
        /// </summary>
        public ISignatureProvider SignatureProvider
        {
            get { return signer; }
            set
            {
                // Assigning a provider, even the same one, marks it as caller-supplied, which
                // Validate requires.
                signer = value;
                signerFromDocument = false;
            }
        }

        /// <summary>
        /// Returns true if license contains a signature
        /// </summary>
        public bool HasSignature
        {
            // An empty array counts as no signature, the same as null.
            get { return signature != null && signature.Length > 0; }
        }

        /// <summary>
        /// Structure constructor
        /// </summary>
        /// <param name="signer">The ISigner that will be used to sign our licensee</param>
        /// <exception cref="System.ArgumentNullException">Thrown when the signer is null.</exception>
        public XmlLicenseBuilder(ISignatureProvider signer)
        {
            if (signer == null)
                throw new ArgumentNullException(nameof(signer));

            // Going through the property rather than the field keeps signerFromDocument false.
            this.SignatureProvider = signer;
            InitializeLicenses();
        }

        /// <summary>
        /// Structure constructor
        /// </summary>
        public XmlLicenseBuilder()
        {
            InitializeLicenses();
        }

        /// <summary>
        /// Initializes the license list
        /// </summary>
        private void InitializeLicenses()
        {
            this.licenses = new List<ILicense>();
        }

        /// <summary>
        /// Converts the license to a human readable string.
        /// </summary>
        /// <param name="format">The format of the string.</param>
        /// <returns>Human readable string.</returns>
        public string ToReadableString(String format)
        {
            // Only "prettyxml", in any letter case, selects ToXml(false). Every other value, null
            // included, selects ToXml(true).
            if (String.Equals(format, "prettyxml", StringComparison.OrdinalIgnoreCase))
            {
                return ToXml(false);
            }
            else
            {
                return ToXml(true);
            }
        }

        /// <summary>
        /// Loads licenses and signature from a license string.
        /// </summary>
        /// <param name="license">String containing the license to load.</param>
        /// <exception cref="System.ArgumentNullException">Thrown if license string is null.</exception>
        public void Parse(String license)
        {
            if (license == null)
                throw new ArgumentNullException(nameof(license));

            ParseDocument(license);
        }

        /// <summary>
        /// Raises the <see cref="CreateCustomRestriction" /> event.
        /// </summary>
        /// <param name="e">Instance containing the event data.</param>
        private void OnCreateCustomRestriction(CreateCustomRestrictionEventArgs e)
        {
            EventHandler<CreateCustomRestrictionEventArgs> @event = CreateCustomRestriction;
            if (@event != null)
            {
                @event(this, e);
            }
        }

        /// <summary>
        /// Raises the <see cref="CreateCustomRestriction" /> event.
        /// </summary>
        /// <param name="e">The <see cref="Babel.Licensing.CreateCustomRestrictionEventArgs" /> instance containing the event data.</param>
        internal void RaiseCreateCustomRestriction(CreateCustomRestrictionEventArgs e)
        {
            this.OnCreateCustomRestriction(e);
        }

        /// <summary>
        /// Raises the <see cref="CreateCustomSignatureProvider" /> event.
        /// </summary>
        /// <param name="e">Instance containing the event data.</param>
        private void OnCreateCustomSignatureProvider(CreateCustomSignatureProviderEventArgs e)
        {
            EventHandler<CreateCustomSignatureProviderEventArgs> @event = CreateCustomSignatureProvider;
            if (@event != null)
            {
                @event(this, e);
            }
        }

        /// <summary>
        /// Raises the <see cref="CreateCustomSignatureProvider" /> event.
        /// </summary>
        /// <param name="e">Instance containing the event data.</param>
        internal void RaiseCreateCustomSignatureProvider(CreateCustomSignatureProviderEventArgs e)
        {
            this.OnCreateCustomSignatureProvider(e);
        }

        /// <summary>
        /// Returns a formatted XML String of the license set
        /// </summary>
        /// <param name="formatted">Formats the XML</param>
        /// <returns>XML as a String</returns>
        public string ToXml(bool formatted = true)
        {
            // Save to document
            this.licenseXml = this.SaveToDocument(true);

            // licenseXml is rebuilt with the signature element on every call, which replaces any
            // parsed document. A later Validate therefore checks this rebuilt XML.
            return this.licenseXml.ToString(formatted ? SaveOptions.None : SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Returns all of the licenses to the caller
        /// </summary>
        /// <returns>Collection of licenses</returns>
        public IEnumerable<ILicense> ToLicenses()
        {
            return licenses;
        }

        /// <summary>
        /// Loads licenses and signature from XML
        /// </summary>
        /// <param name="xml">XML that contains our licenses</param>
        /// <exception cref="System.ArgumentNullException">Thrown if xml is null.</exception>
        public void LoadXml(String xml)
        {
            if (xml == null)
                throw new ArgumentNullException(nameof(xml));

            ParseDocument(xml);
        }

        /// <summary>
        /// Loads licenses and signature from open Stream
        /// </summary>
        /// <param name="stream">Stream</param>
        /// <exception cref="System.ArgumentNullException">Thrown if stream is null.</exception>
        public void Load(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // Disposing the StreamReader also closes the caller's stream.
            using (StreamReader sr = new StreamReader(stream))
            {
                string xml = sr.ReadToEnd();
                ParseDocument(xml);
            }
        }

        /// <summary>
        /// Loads licenses and signature from an XML file at the specified path.
        /// </summary>
        /// <param name="path">Path to XML file</param>
        /// <exception cref="System.ArgumentNullException">Thrown if path is null.</exception>
        public void Load(String path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            // StreamReader detects the encoding from a byte order mark and otherwise reads UTF-8.
            using (StreamReader sr = new StreamReader(path))
            {
                string xml = sr.ReadToEnd();
                ParseDocument(xml);
            }
        }

        /// <summary>
        /// Saves an XML representation of the license to the stream.
        /// </summary>
        /// <param name="stream">Stream to write XML to</param>
        /// <exception cref="System.ArgumentNullException">Thrown if stream is null.</exception>
        public void Save(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            this.licenseXml = this.SaveToDocument(true);

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // The output is UTF-16 and indented. XmlWriter.Create leaves the stream open after the
            // writer is disposed.
            settings.Encoding = Encoding.Unicode;

            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                licenseXml.WriteTo(writer);
            }
        }

        /// <summary>
        /// Saves an XML representation of the license to the specified path.
        /// </summary>
        /// <param name="path">Path to save XML to</param>
        /// <exception cref="System.ArgumentNullException">Thrown if path is null.</exception>
        public void Save(String path)
        {
            if (path == null)
                throw new ArgumentNullException(nameof(path));

            this.licenseXml = this.SaveToDocument(true);
            // XDocument.Save writes indented UTF-8 text.
            this.licenseXml.Save(path);
        }

        /// <summary>
        /// Adds a License to our Collection
        /// </summary>
        /// <param name="license">License to be added</param>
        /// <exception cref="System.ArgumentNullException">Thrown if license is null.</exception>
        public void AddOrUpdate(ILicense license)
        {
            if (license == null)
                throw new ArgumentNullException(nameof(license));

            // Find the Index to any existing license with same ID
            int index = this.GetLicenseIndex(license);

            // If an existing license was found with the same id, remove it now
            if (index != -1)
            {
                // The replacement goes to the end of the list, not to the old index. That changes
                // document order and with it the bytes any existing signature covers.
                licenses.RemoveAt(index);
            }

            // Add this license
            licenses.Add(license);
        }

        /// <summary>
        /// Removes the License from our Collection
        /// </summary>
        /// <param name="license">License to remove</param>
        /// <returns>Returns true if the license was found and removed.  
        /// Returns false if the license was not found in the current list.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown if license is null.</exception>
        public bool Remove(ILicense license)
        {
            if (license == null)
                throw new ArgumentNullException(nameof(license));

            int index = this.GetLicenseIndex(license);

            if (index != -1)
            {
                // Only the first match is removed, by instance first and then by ID.
                this.licenses.RemoveAt(index);
                return true;
            }

            return false;
        }

        /// <summary>Signs the license</summary>
        public void Sign()
        {
            // Get the Signer, as it contains our key
            ISignatureProvider signer = this.GetSignatureProvider();

            // Saves the Document to an XmlDocument
            this.licenseXml = this.SaveToDocument(false);

            // Sign the XML That's in License class
            if (signer is XmlDigitalSignature)
            {
                // An XmlDigitalSignature signs the document text itself and keeps its own
                // signature XML, which GetSignatureElement later writes out verbatim.
                XmlDigitalSignature xmlSigner = (XmlDigitalSignature)signer;
                xmlSigner.LoadXml(this.licenseXml.ToString());
                xmlSigner.Sign();
                signature = xmlSigner.SignatureValue;
            }
            else
            {
                // Other providers sign the C14N bytes. A parsed signed text canonicalizes to the
                // same bytes, because the canonicalizer strips the signature element.
                XmlCanonicalizer canonicalizer = new XmlCanonicalizer();
                signature = signer.SignData(canonicalizer.Canonicalize(this.licenseXml));
            }
        }

        /// <summary>
        /// Checks to see if the license is valid
        /// </summary>
        /// <returns>Returns true if licenses are valid.  False if the signature could not be verified.</returns>
        public bool Validate()
        {
            // The key used for verification must come from the caller, not from the license itself
            if (this.signerFromDocument)
                throw new InvalidOperationException("The signature provider is not defined.");

            // Get the Signer
            ISignatureProvider signer = this.GetSignatureProvider();

            // Saves the Document to XmlDocument
            XDocument xml = this.GetLicenseXml();

            if (signer is XmlDigitalSignature)
            {
                // Load the text being validated: a parsed one carries its signature, a just signed one gets the signer's
                XmlDigitalSignature xmlSigner = (XmlDigitalSignature)signer;
                // A parsed text already carries its signature element. After Sign, licenseXml is
                // unsigned, so the signed form is rebuilt from the signer's SignatureXml.
                xmlSigner.LoadXml((SignedLicenseDocument.FindSignature(xml.Root) != null ? xml : this.SaveToDocument(true)).ToString());
                return xmlSigner.VerifySignature();
            }

            // Get the Signature
            byte[] sig = this.GetSignature();

            // Verify the Information XML
            XmlCanonicalizer canonicalizer = new XmlCanonicalizer();
            // Both a parsed signed text and the document saved by Sign reach the same canonical
            // bytes here.
            return signer.VerifyData(canonicalizer.Canonicalize(xml), sig);
        }

        #region Serialization

        /// <summary>
        /// Creates XML element using XmlWriter. If possible, original signature XML is used.
        /// </summary>
        /// <returns>An XML element that represents the signature</returns>
        /// <remarks>May return null. This means a signature is not available for the behavior being called</remarks>
        private XElement GetSignatureElement()
        {
            // Without a provider no signature element is written, even when a signature value
            // exists.
            if (this.signer == null)
                return null;

            // Try to write XMLDigitalSignature.InnerXML
            XmlDigitalSignature xmlSigner = this.signer as XmlDigitalSignature;
            if (xmlSigner != null)
            {
                // An XmlDigitalSignature contributes only its stored SignatureXml, and nothing is
                // written before it has signed or loaded one.
                if (!String.IsNullOrEmpty(xmlSigner.SignatureXml))
                    return XElement.Parse(xmlSigner.SignatureXml);

                return null;
            }

            // If there is no signature, may as well not record signature element.
            if (this.signature == null)
                return null;

            // Element names and their order must stay readable by
            // SignedLicenseDocument.ReadSignature: the algorithm name, then the provider
            // parameters, then the Base64 value.
            var signature = new XElement("Signature");

            signature.Add(new XElement("Algorithm", new XAttribute("Name", this.signer.AlgorithmName)));

            // Content written through CreateWriter is added to the element when the writer is
            // disposed, so the using block must end before SignatureValue is appended.
            using (var writer = signature.CreateWriter())
            {
                WriteXmlHelper(this.signer, writer);
            }

            signature.Add(new XElement("SignatureValue", Convert.ToBase64String(this.signature)));
            return signature;
        }


        /// <summary>
        /// Writes the XML helper.
        /// </summary>
        /// <param name="signer">The signer.</param>
        /// <param name="writer">The writer.</param>
        private static void WriteXmlHelper(ISignatureProvider signer, XmlWriter writer)
        {
            var serializable = signer as ILicenseSerializable;

            if (serializable != null)
            {
                // Providers that do not implement ILicenseSerializable write no parameters.
                serializable.Write(writer);
            }
        }
        /// <summary>Creates document from licenses list</summary>
        private XDocument SaveToDocument(bool serializeCertificate)
        {
            // Writes out the License data as xml
            XNamespace csNamespace = XNamespace.Get(@"http://www.zalrefen.com/schemas/license/version1");

            // The cs prefix declared on the root is looked up again in CreateLicenseElement to
            // namespace each restriction's type. Apart from that attribute the elements have no
            // namespace.
            XDocument document = new XDocument(
                new XElement("LicenseSet", new XAttribute(XNamespace.Xmlns + "cs", csNamespace)));
            
            XElement licenseElement;

            // Create Licence elements if they exist
            if (licenses.Count > 0)
            {
                // Licenses are written in list order, and that order is part of the signed bytes.
                foreach (ILicense license in licenses)
                {
                    licenseElement = CreateLicenseElement(document, license);
                    document.Root.Add(licenseElement);
                }
            }

            if (serializeCertificate)
            {
                XElement signatureElement = this.GetSignatureElement();
                if (signatureElement != null)
                {
                    // The signature goes last under the root, after all licenses.
                    document.Root.Add(signatureElement);
                }
            }

            return document;
        }

        /// <summary>
        /// Creates the license element to be added to the XmlDocument
        /// </summary>
        /// <param name="license">Licenses</param>
        /// <returns>New Xml License Element</returns>
        private XElement CreateLicenseElement(XDocument document, ILicense license)
        {
            XElement resultElement = new XElement("License");

            // Set ID attribute
            if (!string.IsNullOrWhiteSpace(license.Id))
                resultElement.Add(new XAttribute("Id", license.Id));

            // Set IssueDate, ExpireDate, and SupportExpireDate attributes
            if (license.IssueDate != null)
            {
                resultElement.Add(new XAttribute("IssueDate", ByteUtilities.ToXmlDateString(license.IssueDate.Value)));
            }

            if (license.ExpireDate != null)
            {
                resultElement.Add(new XAttribute("ExpireDate", ByteUtilities.ToXmlDateString(license.ExpireDate.Value)));
            }

            if (license.SupportExpireDate != null)
            {
                resultElement.Add(new XAttribute("SupportExpireDate", ByteUtilities.ToXmlDateString(license.SupportExpireDate.Value)));
            }

            if (!string.IsNullOrWhiteSpace(license.Type))
                resultElement.Add(new XAttribute("Type", license.Type));

            // Create Assemblies
            foreach (var item in license.Assemblies)
            {
                // Entries must be in a form AssemblyIdentity.Parse accepts, since each one is
                // parsed here on every save.
                AssemblyIdentity assembly = AssemblyIdentity.Parse(item);

                XElement assemblyElement = new XElement("Assembly");

                assemblyElement.Add(new XAttribute("Name", assembly.Name));

                if (assembly.MinimumVersion != null)
                    assemblyElement.Add(new XAttribute("Version", assembly.MinimumVersion));

                if (assembly.Culture != null)
                    assemblyElement.Add(new XAttribute("Culture", assembly.Culture));

                if (assembly.PublicKeyToken != null)
                    assemblyElement.Add(new XAttribute("PublicKeyToken", assembly.PublicKeyToken));

                if (assembly.MaximumVersion != null)
                    assemblyElement.Add(new XAttribute("MaximumVersion", assembly.MaximumVersion));

                if (assembly.ProcessorArchitecture != null)
                    assemblyElement.Add(new XAttribute("ProcessorArchitecture", assembly.ProcessorArchitecture));

                resultElement.Add(assemblyElement);
            }

            // Create Licensee
            if (license.Licensee != null)
            {
                Licensee licensee = license.Licensee;

                XElement licenseeElement = new XElement("Licensee");

                if (!string.IsNullOrWhiteSpace(licensee.Id))
                    licenseeElement.Add(new XAttribute("Id", licensee.Id));

                if (!string.IsNullOrWhiteSpace(licensee.Name))
                    licenseeElement.Add(new XAttribute("Name", licensee.Name));

                if (!string.IsNullOrWhiteSpace(licensee.Url))
                    licenseeElement.Add(new XAttribute("Url", licensee.Url));

                if (!string.IsNullOrWhiteSpace(licensee.Company))
                    licenseeElement.Add(new XAttribute("Company", licensee.Company));

                if (!string.IsNullOrWhiteSpace(licensee.ContactInfo))
                    licenseeElement.Add(new XAttribute("ContactInfo", licensee.ContactInfo));

                if (!ByteUtilities.IsNullOrEmptyArray(licensee.Data))
                    licenseeElement.Add(new XElement("Data", Convert.ToBase64String(licensee.Data)));

                resultElement.Add(licenseeElement);
            }

            // Create Product element
            if (license.Product != null)
            {
                Product product = license.Product;

                XElement productElement = new XElement("Product");

                if (!string.IsNullOrWhiteSpace(product.Id))
                    productElement.Add(new XAttribute("Id", product.Id));

                if (!string.IsNullOrWhiteSpace(product.Name))
                    productElement.Add(new XAttribute("Name", product.Name));

                if (!string.IsNullOrWhiteSpace(product.Version))
                    productElement.Add(new XAttribute("Version", product.Version));

                if (!string.IsNullOrWhiteSpace(product.Url))
                    productElement.Add(new XAttribute("Url", product.Url));

                if (!string.IsNullOrWhiteSpace(product.Copyright))
                    productElement.Add(new XAttribute("Copyright", product.Copyright));

                if (!string.IsNullOrWhiteSpace(product.Description))
                    productElement.Add(new XElement("Description", product.Description));

                resultElement.Add(productElement);
            }

            // Components is written whenever the collection is non-empty, even if every item is
            // blank and the element ends up empty.
            if (license.Components.Count > 0)
            {
                var componentsElement = new XElement("Components");
                resultElement.Add(componentsElement);

                foreach (var component in license.Components)
                {
                    if (!String.IsNullOrWhiteSpace(component))
                        componentsElement.Add(new XElement("Item", component));
                }
            }


            // Create Restrictions element
            if (license.Restrictions.Count > 0)
            {
                ICollection<Restriction> restrictions = license.Restrictions;

                XElement restrictionsElement = new XElement("Restrictions");

                using (XmlWriter writer = restrictionsElement.CreateWriter())
                {
                    foreach (Restriction current in restrictions)
                    {
                        writer.WriteStartElement("Restriction");
                        // Type must stay the first attribute written, because the loop below
                        // replaces attributes[0] with it.
                        writer.WriteAttributeString("Type", current.Name);

                        if (!String.IsNullOrWhiteSpace(current.Id))
                            writer.WriteAttributeString("Id", current.Id);

                        if (current.ExpireDate != null)
                            writer.WriteAttributeString("ExpireDate", ByteUtilities.ToXmlDateString(current.ExpireDate.Value));

                        // Custom data is written inside the Restriction element after the standard
                        // attributes.
                        this.SerializeRestriction(current, writer);
                        writer.WriteEndElement();
                    }
                }

                // Move the Type attribute of each restriction into the license namespace
                XNamespace csNamespace = document.Root.GetNamespaceOfPrefix("cs");
                foreach (XElement restriction in restrictionsElement.Elements())
                {
                    XAttribute typeAttribute = restriction.Attribute("Type");
                    List<XAttribute> attributes = restriction.Attributes().ToList();
                    // Replacing by index keeps the attribute order, so the namespaced type stays
                    // first. For example, Type, Id, ExpireDate becomes cs:Type, Id, ExpireDate.
                    attributes[0] = new XAttribute(csNamespace + "Type", typeAttribute.Value);
                    restriction.ReplaceAttributes(attributes);
                }
                
                resultElement.Add(restrictionsElement);
            }

            // create feature keys element
            if (license.Features.Count > 0)
            {
                var features = license.Features;
                var featuresElement = new XElement("Features");

                foreach (var feature in features)
                {
                    // We must at least have a feature name
                    if (!string.IsNullOrWhiteSpace(feature.Name))
                    {
                        // create the feature element
                        var featureElement = new XElement("Feature");

                        // ID is optional
                        if (!string.IsNullOrWhiteSpace(feature.Id))
                            featureElement.Add(new XAttribute("Id", feature.Id));

                        // name is required
                        featureElement.Add(new XAttribute("Name", feature.Name));

                        // expire date is optional
                        if (feature.ExpireDate != null)
                            featureElement.Add(new XAttribute("ExpireDate", ByteUtilities.ToXmlDateString((DateTime)feature.ExpireDate)));

                        // description is optional
                        if (!string.IsNullOrWhiteSpace(feature.Description))
                            featureElement.Add(new XElement("Description", feature.Description));

                        // key is an optional field
                        if (!ByteUtilities.IsNullOrEmptyArray(feature.Key))
                            featureElement.Add(new XElement("Key", Convert.ToBase64String(feature.Key)));

                        // data is an optional field
                        if (!ByteUtilities.IsNullOrEmptyArray(feature.Data))
                            featureElement.Add(new XElement("Data", Convert.ToBase64String(feature.Data)));

                        // add the complete feature to the featuresElement
                        featuresElement.Add(featureElement);
                    }
                }

                // Only add if we actually have nodes in the featuresElement
                if (featuresElement.Elements().Count() > 0)
                    resultElement.Add(featuresElement);
            }

            // create the extended properties element
            if (license.Fields.Count > 0)
            {
                var fields = license.Fields;
                var extendedElement = new XElement("Fields");

                foreach (var field in fields)
                {
                    // Name is required
                    if (!string.IsNullOrWhiteSpace(field.Name))
                    {
                        var fieldElement = new XElement("Field");

                        // ID is an optional attribute
                        if (!string.IsNullOrWhiteSpace(field.Id))
                            fieldElement.Add(new XAttribute("Id", field.Id));

                        // Must add name
                        fieldElement.Add(new XAttribute("Name", field.Name));

                        // Only inject the value if we have something
                        if (!string.IsNullOrEmpty(field.Value))
                            fieldElement.Value = field.Value;

                        extendedElement.Add(fieldElement);
                    }
                }

                // Only add the element if we actually have nodes in the extendedElement
                if (extendedElement.Elements().Count() > 0)
                    resultElement.Add(extendedElement);
            }
            
            return resultElement;
        }

        /// <summary>Serializes restriction</summary>
        /// <param name="restriction">Restriction object</param>
        /// <param name="writer">XmlWriter</param>
        private void SerializeRestriction(Restriction restriction, XmlWriter writer)
        {
            var serializer = restriction as ILicenseSerializable;
            if (serializer == null)
                serializer = LicenseSerializerLocator.GetSerializer(restriction);

            if (serializer != null)
                serializer.Write(writer);
        }

        /// <summary>Parses Document to License</summary>
        private void ParseDocument(String xml)
        {
            // The factory routes restriction and provider creation to this builder's events.
            var document = new SignedLicenseDocument(new CustomEventFactory(this));
            // Load throws before any builder state is changed, so a failed parse leaves the
            // builder as it was.
            document.Load(xml);

            this.licenseXml = document.Document;
            // The copy keeps later edits in the builder from changing the document's list.
            licenses = new List<ILicense>(document.LicenseList);
            // A caller-supplied provider is never replaced by the one described in the text.
            if (signer == null)
            {
                signer = document.SignatureProvider;
                signerFromDocument = signer != null;
            }
            // The signature is always replaced, even by null when the text is unsigned.
            signature = document.SignatureValue;
        }

        /// <summary>Gets index number of matching license ID in the collection</summary>
        /// <param name="license">License to search for</param>
        /// <returns>Index to found license, or -1 if not found</returns>
        /// <remarks>Looks for the same instance first, then for a license with the same ID</remarks>
        private int GetLicenseIndex(ILicense license)
        {
            int licenseIdx = -1;

            // If license is null, return -1 (else)
            if (license == null) return licenseIdx;

            // Look for the same license instance
            licenseIdx = this.licenses.IndexOf(license);
            if (licenseIdx != -1) return licenseIdx;

            // Without an ID there is nothing more to match
            if (license.Id == null) return licenseIdx;

            // Copys the Pointer to the _licenses array prior to our iteration
            IList<ILicense> licenses = this.licenses;

            // Loop thru our list, once we find a License that matches the incoming license set our match index
            for (int scan = 0; scan < licenses.Count; scan++)
            {
                // IDs are compared with the ordinal string equality operator, and the first match
                // wins.
                if ((licenses[scan].Id != null) && (licenses[scan].Id == license.Id))
                {
                    licenseIdx = scan;
                    break;
                }
            }

            return licenseIdx;
        }
        #endregion

        #region Signing/Validating Methods


        /// <summary>
        /// Returns a signing managed signer object for this license builder.
        /// </summary>
        /// <returns>Signer object for this license builder</returns>
        /// <exception cref="System.InvalidOperationException">Raised when the signer is null</exception>
        private ISignatureProvider GetSignatureProvider()
        {
            if (this.signer == null)
                throw new InvalidOperationException("The signature provider is not defined.");

            return this.signer;
        }

        /// <summary>
        /// Returns the license signature as a byte array.
        /// </summary>
        /// <returns>Byte array of the license digital signature</returns>
        /// <exception cref="System.InvalidOperationException">Raised when the license signature is null</exception>
        private byte[] GetSignature()
        {
            if (this.HasSignature == false)
                throw new InvalidOperationException("The license signature is not defined.");

            return this.signature;
        }

        /// <summary>
        /// Returns the licenses as an XMLDocument.
        /// </summary>
        /// <returns>Document of all the licenses</returns>
        /// <exception cref="System.InvalidOperationException">Raised when the license XML Document is null</exception>
        private XDocument GetLicenseXml()
        {
            if (this.licenseXml == null)
                throw new InvalidOperationException("The license document is not defined.");

            return licenseXml;
        }


        #endregion

        /// <summary>
        /// Factory that lets the builder's events supply custom restrictions and signature providers.
        /// </summary>
        private sealed class CustomEventFactory : CustomFactoryBase, IBoundFactory, ILicenseFactory, ISignatureProviderFactory, IRestrictionFactory
        {
            /// <summary>The builder that raises the events.</summary>
            private XmlLicenseBuilder builder;

            /// <summary>
            /// Structure constructor
            /// </summary>
            /// <param name="builder">The builder that raises the events</param>
            /// <exception cref="System.ArgumentNullException">Thrown if builder is null.</exception>
            public CustomEventFactory(XmlLicenseBuilder builder)
            {
                if (builder == null)
                    throw new ArgumentNullException(nameof(builder));

                this.builder = builder;
            }

            /// <summary>
            /// Creates a restriction of the given type.
            /// </summary>
            public Restriction CreateRestriction(string type, string restrictionXml)
            {
                // The restriction XML is not passed on, and only the type selects the restriction.
                return CreateRestriction(type);
            }

            /// <summary>
            /// Creates a restriction by raising the builder's event.
            /// </summary>
            public override Restriction CreateRestrictionByType(string type)
            {
                // A null Restriction means no handler created one, and SignedLicenseDocument then
                // fails the load.
                CreateCustomRestrictionEventArgs args = new CreateCustomRestrictionEventArgs(type);
                builder.RaiseCreateCustomRestriction(args);
                return args.Restriction;
            }

            /// <summary>
            /// Creates a signature provider by raising the builder's event.
            /// </summary>
            public override ISignatureProvider CreateSignatureProviderByType(string type)
            {
                // A null SignatureProvider means no handler created one, and ReadSignature then
                // throws NotSupportedException.
                CreateCustomSignatureProviderEventArgs args = new CreateCustomSignatureProviderEventArgs(type);
                builder.RaiseCreateCustomSignatureProvider(args);
                return args.SignatureProvider;
            }
        }
    }
}
