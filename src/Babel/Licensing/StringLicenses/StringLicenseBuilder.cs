using System;
using System.Collections.Generic;
using System.IO;

namespace Babel.Licensing
{
    /// <summary>
    ///   Represents a fluid license serializer/deserializer object that serializes/deserializes the specified list of
    ///   <see cref="ILicense" /> objects to and from string values using the default encoding or
    ///   by explicitly specifying the format used to serialize and deserialize the data.
    /// </summary>
    public sealed class StringLicenseBuilder : ILicenseBuilder, ICreateCustomRestriction, ICreateCustomSignatureProvider, IReadableLicenseString
    {
        /// <summary>
        /// Load and Parse replace this list rather than merging into it. AddOrUpdate and Remove
        /// edit it in place and keep its order.
        /// </summary>
        private List<ILicense> _licenses;

        private ISignatureProvider _signer;

        private StringFormat _format;

        /// <summary>
        ///   The mask used to obscure the length of the serialized license.
        /// </summary>
        private Byte[] _mask;

        /// <summary>
        ///   The signature for the license ensuring that its not been tampered with.
        /// </summary>
        private Byte[] _signature;

        /// <summary>
        ///   A copy of the license aggregate generated from the signing procedure. This copy ensures that for
        ///   lazily generated licenses the original signature will still be validated against the resuled license.
        /// </summary>
        private Byte[] _data;

        /// <summary>
        ///   Represents the object capable of signing and validating licenses.
        /// </summary>
        /// <value>
        ///   An <see cref="ISignatureProvider" /> that can be used to sign and validate licenses.
        /// </value>
        public ISignatureProvider SignatureProvider
        {
            get { return _signer; }

            // Setting a provider leaves any existing signature and cached aggregate untouched.
            set { _signer = value; }
        }

        /// <summary>
        ///   Gets or sets the format explicitly used to serialize and deserialize the aggregate data.
        /// </summary>
        /// <value>
        ///   A <see cref="StringFormat" /> value that determines which format this object will be serialized to when
        ///   <see cref="ToString()" /> is called.
        /// </value>
        public StringFormat Format
        {
            get { return _format; }

            set { _format = value; }
        }

        /// <summary>
        ///   Occurs when a restriction has been requested by the licensing.
        /// </summary>
        public event EventHandler<CreateCustomRestrictionEventArgs> CreateCustomRestriction;

        /// <summary>
        ///   Occurs when a signature provider has been requested by the licensing.
        /// </summary>
        public event EventHandler<CreateCustomSignatureProviderEventArgs> CreateCustomSignatureProvider;

        /// <summary>
        ///   Initialises a new instance of the serializer object without a signature provider.
        /// </summary>
        public StringLicenseBuilder()
        {
            // Without a signer, Sign and Validate throw until SignatureProvider is set or a Load
            // supplies one.
            Initialize(null);
        }

        /// <summary>
        ///   Initialises a new instance of the serializer object.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        ///   <paramref name="signer" /> is <see langword="null" />.
        /// </exception>
        public StringLicenseBuilder(ISignatureProvider signer)
        {
            if (signer == null)
                throw new ArgumentNullException("signer");

            Initialize(signer);
        }

        /// <summary>
        ///   Sets up the default state of the serializer object.
        /// </summary>
        /// <param name="signer">The signature provider to attach.</param>
        private void Initialize(ISignatureProvider signer)
        {
            _licenses = new List<ILicense>();

            _format = StringFormat.Base32;

            // Each builder creates its own mask. Load reads with this mask's length, so the size
            // has to match the string being read.
            _mask = ByteUtilities.CreateRandomBytes(StringLicense.DefaultMaskSize);

            _signer = signer;
        }

        /// <summary>
        ///   Returns the signed, masked and serialized form represented as indicated by the provided formatting string.
        /// </summary>
        /// <param name="format">The format used to serialize and mask the license core.</param>
        /// <returns>
        ///   An <see cref="String" /> value containing the generated license.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///   <paramref name="format" /> is <see langword="null" />.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///   <paramref name="format" /> does not represent a valid format.
        /// </exception>
        public string ToReadableString(string format)
        {
            return ToString(format);
        }

        /// <summary>
        ///   Raises the <see cref="CreateCustomRestriction" /> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        private void OnCreateCustomRestriction(CreateCustomRestrictionEventArgs e)
        {
            // Copying to a local means an unsubscribe on another thread between the check and the
            // call cannot leave a null delegate to invoke.
            var handler = CreateCustomRestriction;

            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        ///   Raises the <see cref="CreateCustomRestriction" /> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        internal void RaiseCreateCustomRestriction(CreateCustomRestrictionEventArgs e)
        {
            OnCreateCustomRestriction(e);
        }

        /// <summary>
        ///   Raises the <see cref="CreateCustomSignatureProvider" /> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        private void OnCreateCustomSignatureProvider(CreateCustomSignatureProviderEventArgs e)
        {
            var handler = CreateCustomSignatureProvider;

            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        ///   Raises the <see cref="CreateCustomSignatureProvider" /> event.
        /// </summary>
        /// <param name="e">The event arguments.</param>
        internal void RaiseCreateCustomSignatureProvider(CreateCustomSignatureProviderEventArgs e)
        {
            OnCreateCustomSignatureProvider(e);
        }

        /// <summary>
        ///   Returns the masked, signed and serialized form encoded with the selected format.
        /// </summary>
        /// <param name="format">The format used to serialize and mask the license core.</param>
        /// <returns>
        ///   An <see cref="String" /> value containing the generated license.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///   <paramref name="format" /> is <see langword="null" />.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///   <paramref name="format" /> does not represent a valid format.
        /// </exception>
        public string ToString(string format)
        {
            if (format == null)
                throw new ArgumentNullException("format");

            // An empty format falls back to the Format property rather than throwing.
            if (format == String.Empty)
                return ToString();

            IEncoding encoder = null;

            // Format names are case-insensitive; "B85" selects Ascii85 as well.
            switch (format.ToLowerInvariant())
            {
                case "b32":
                    encoder = new Base32Encoding();
                    break;

                case "b85":
                    encoder = new Ascii85Encoding();
                    break;

                default:
                    throw new ArgumentException("The format is not recognised.");
            }

            // Serializes afresh on every call, which also replaces the cached aggregate with the
            // current state of the licenses.
            var data = CreateAndCacheLicenseAggregate();

            return encoder.Encode(data);
        }

        /// <summary>
        ///   Returns the signed, masked and serialized form of the license aggregates configured.
        /// </summary>
        /// <returns>
        ///   An <see cref="String" /> value containing the generated license.
        /// </returns>
        public override string ToString()
        {
            var data = CreateAndCacheLicenseAggregate();

            // Any value other than Ascii, including an undefined one, encodes as Base32.
            if (Format == StringFormat.Ascii)
                return new Ascii85Encoding().Encode(data);

            return new Base32Encoding().Encode(data);
        }

        /// <summary>
        ///   Returns an enumeration of licenses contained by the specified license core.
        /// </summary>
        /// <returns>
        ///   An <see cref="IEnumerable{T}" /> of <see cref="ILicense" /> objects.
        /// </returns>
        public IEnumerable<ILicense> ToLicenses()
        {
            return _licenses;
        }

        /// <summary>
        ///   Loads the configuration from the specified <see cref="Stream" /> using the UTF-8 encoding.
        /// </summary>
        /// <param name="stream">The stream to read from.</param>
        public void Load(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            // Disposing the StreamReader also closes the caller's stream.
            using (var reader = new StreamReader(stream))
            {
                Load(reader);
            }
        }

        /// <summary>
        ///   Loads the configuration from the specified <see cref="TextReader" /> object.
        /// </summary>
        /// <param name="reader">The reader to read from.</param>
        public void Load(TextReader reader)
        {
            if (reader == null)
                throw new ArgumentNullException("reader");

            string license = reader.ReadToEnd();

            var loader = new LicenseLoader(new LicenseFactory(this));

            // A string is only read correctly with the mask size it was written with. Call
            // SetMaskSize before Load when that size differs from DefaultMaskSize.
            loader.MaskSize = _mask.Length;

            loader.Load(license);

            _licenses = new List<ILicense>((IEnumerable<ILicense>)loader.LicenseList);

            // A provider already set on the builder takes precedence over one produced while
            // loading.
            if (_signer == null)
                _signer = loader.SignatureProvider;

            // The bytes as read are kept, so Validate checks the signature against them rather
            // than against a fresh serialization.
            _data = loader.LicenseData;

            _signature = loader.SignatureBytes;
        }

        /// <summary>
        ///   Loads a masked, signed list of licenses with the specified format.
        /// </summary>
        /// <param name="license">The license content.</param>
        public void Parse(string license)
        {
            var loader = new LicenseLoader(new LicenseFactory(this));

            loader.MaskSize = _mask.Length;

            loader.Load(license);

            _licenses = new List<ILicense>((IEnumerable<ILicense>)loader.LicenseList);

            if (_signer == null)
                _signer = loader.SignatureProvider;

            _data = loader.LicenseData;

            _signature = loader.SignatureBytes;
        }

        /// <summary>
        ///   Serializes the current serializer state to the specified <see cref="Stream" /> using the
        ///   UTF-8 encoding.
        /// </summary>
        /// <param name="stream">The stream to write to.</param>
        public void Save(Stream stream)
        {
            if (stream == null)
                throw new ArgumentNullException("stream");

            // Disposing the StreamWriter flushes and closes the caller's stream.
            using (var writer = new StreamWriter(stream))
            {
                Save(writer);
            }
        }

        /// <summary>
        ///   Serializes the current serializer state to the specified <see cref="TextWriter" /> object.
        /// </summary>
        /// <param name="writer">The writer to write to.</param>
        public void Save(TextWriter writer)
        {
            if (writer == null)
                throw new ArgumentNullException("writer");

            writer.Write(ToString());
        }

        /// <summary>
        ///   Adjusts the overall size of the created license to obscure its content.
        /// </summary>
        /// <param name="size">The new size of the mask generated around the license.</param>
        public void SetMaskSize(int size)
        {
            if (size < 0)
                throw new ArgumentOutOfRangeException("size");

            _mask = ByteUtilities.CreateRandomBytes(size);
        }

        /// <summary>
        ///   Sets the specified mask around the license core.
        /// </summary>
        /// <param name="mask">The mask to set.</param>
        public void SetMask(byte[] mask)
        {
            if (mask == null)
                throw new ArgumentNullException("mask");

            // The array is kept by reference, so the caller's later changes to it reach the next
            // serialization.
            _mask = mask;
        }

        /// <summary>
        ///   Adds the specified license or updates an existing one.
        /// </summary>
        /// <param name="license">The license to update.</param>
        public void AddOrUpdate(ILicense license)
        {
            if (license == null)
                throw new ArgumentNullException("license");

            int index = IndexOfLicense(license);

            // Replacing at the same index keeps the license's position in the serialized order.
            if (index != -1)
                _licenses[index] = license;
            else
                _licenses.Add(license);

            // Remove signing information if it exists

            ResetAggregateState();
        }

        /// <summary>
        ///   Attempts to remove the specified license if it currently exists.
        /// </summary>
        /// <param name="license">The license to remove.</param>
        /// <returns>
        ///   <see langword="true" /> if the item was found and subsequently removed;
        ///   otherwise <see langword="false" />.
        /// </returns>
        public bool Remove(ILicense license)
        {
            if (license == null)
                throw new ArgumentNullException("license");

            int index = IndexOfLicense(license);

            if (index == -1) return false;

            _licenses.RemoveAt(index);

            // The stored signature no longer covers the list, so it is dropped; call Sign again
            // before writing a signed string.
            ResetAggregateState();

            return true;
        }

        /// <summary>
        ///   Produces a signature for the current serializer state.
        /// </summary>
        public void Sign()
        {
            // Signs the cached aggregate when there is one, so a loaded license is signed over its
            // bytes as read. Any failure in the provider surfaces as InvalidOperationException
            // with the original exception as its inner exception.
            var signer = GetSigningProvider();

            byte[] data = CreateLicenseAggregate();

            try
            {
                _signature = signer.SignData(data);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("An error occured while attempting to sign the license.", e);
            }
        }

        /// <summary>
        ///   Validates the signature of the current serializer state.
        /// </summary>
        /// <returns>
        ///   <see langword="true" /> if the signature is valid; otherwise <see langword="false" />.
        /// </returns>
        public bool Validate()
        {
            var signer = GetSigningProvider();

            byte[] data = CreateLicenseAggregate();

            // Uses the cached aggregate when present. In-place edits to a license object are not
            // seen until AddOrUpdate, Remove or ToString refreshes the cache.
            return signer.VerifyData(data, _signature);
        }

        /// <summary>
        ///   Returns the currently attached signature provider.
        /// </summary>
        /// <returns>
        ///   An <see cref="ISignatureProvider" /> interface.
        /// </returns>
        private ISignatureProvider GetSigningProvider()
        {
            if (_signer == null)
                throw new InvalidOperationException(
                    "A signing provider has not been configured for licensing generation.");

            return _signer;
        }

        /// <summary>
        ///   Clears any signature and masked copy of license aggregate references.
        /// </summary>
        private void ResetAggregateState()
        {
            _data = null;

            _signature = null;
        }

        /// <summary>
        ///   Returns the index of the specified license from the internal license collection, or -1 if it does not exist.
        ///   Licenses are matched by reference first and then by their identifier.
        /// </summary>
        /// <param name="license">The license to search for.</param>
        /// <returns>The zero-based index of the license; otherwise -1.</returns>
        private int IndexOfLicense(ILicense license)
        {
            if (license == null)
                return -1;

            // List.IndexOf goes through Equals, which matches by reference unless the license type
            // overrides it.
            int index = _licenses.IndexOf(license);

            // A license without an Id can only be matched through Equals.
            if (index != -1 || license.Id == null)
                return index;

            for (int i = 0; i < _licenses.Count; i++)
            {
                // Ids compare ordinally and case-sensitively; among duplicates the first match
                // wins.
                if (_licenses[i].Id == license.Id)
                    return i;
            }

            return index;
        }

        /// <summary>
        ///   Creates the masked and signed license aggregate and caches its unsigned data.
        /// </summary>
        /// <returns>
        ///   A byte array containing the signed license aggregate.
        /// </returns>
        private byte[] CreateAndCacheLicenseAggregate()
        {
            // The current signature is passed along so the encoded string carries it. Payload is
            // then kept as _data, so a following Sign or Validate works on the same bytes that
            // were encoded.
            var serializer = new LicenseSerializer
            {
                Prefix = _mask,

                Signature = _signature,

                SignatureProvider = SignatureProvider,
            };

            serializer.SerializeLicenses(_licenses);

            _data = serializer.Payload;

            return serializer.SignedData;
        }

        /// <summary>
        ///   Creates the license aggregate data without signed data.
        /// </summary>
        /// <returns>
        ///   A byte array containing the cached license aggregate.
        /// </returns>
        private byte[] CreateLicenseAggregate()
        {
            // Serializes only when nothing is cached; later Sign and Validate calls reuse the
            // result.
            if (_data == null)
            {
                var serializer = new LicenseSerializer
                {
                    Prefix = _mask,

                    SignatureProvider = SignatureProvider,
                };

                serializer.SerializeLicenses(_licenses);

                _data = serializer.Payload;
            }

            return _data;
        }

        /// <summary>
        ///   Represents the custom license factory responsible for producing <see cref="ILicense" /> objects.
        /// </summary>
        private sealed class LicenseFactory : CustomFactoryBase, IBoundFactory, ILicenseFactory, ISignatureProviderFactory, IRestrictionFactory
        {
            /// <summary>
            /// Events are raised on the builder that created this factory. Handlers attached before
            /// Load or Parse therefore supply restrictions and signature providers.
            /// </summary>
            private StringLicenseBuilder _builder;

            /// <summary>
            ///   Initialises an instance of the <see cref="LicenseFactory" />.
            /// </summary>
            public LicenseFactory(StringLicenseBuilder factory)
            {
                if (factory == null)
                    throw new ArgumentNullException("factory");

                _builder = factory;
            }

            /// <summary>
            /// Produces a restriction suitable for validation purposes
            /// </summary>
            /// <param name="type">The fully qualified name of the restriction type.</param>
            /// <param name="restrictionXml">The parameters of the restriction.</param>
            /// <returns>The restriction supplied for the type.</returns>
            public Restriction CreateRestriction(string type, string restrictionXml)
            {
                return CreateRestriction(type);
            }

            /// <summary>
            ///   Requests a restriction for the specified type from the owning builder.
            /// </summary>
            /// <param name="type">The fully qualified name of the restriction type.</param>
            public override Restriction CreateRestrictionByType(string type)
            {
                // Whatever the handlers leave in e.Restriction is returned; with no handler, that
                // is the value the args start with.
                var e = new CreateCustomRestrictionEventArgs(type);

                _builder.RaiseCreateCustomRestriction(e);

                return e.Restriction;
            }

            /// <summary>
            ///   Requests a signature provider for the specified type from the owning builder.
            /// </summary>
            /// <param name="type">The fully qualified name of the provider type.</param>
            public override ISignatureProvider CreateSignatureProviderByType(string type)
            {
                // Whatever the handlers leave in e.SignatureProvider is returned; with no handler,
                // that is the value the args start with.
                var e = new CreateCustomSignatureProviderEventArgs(type);

                _builder.RaiseCreateCustomSignatureProvider(e);

                return e.SignatureProvider;
            }
        }
    }
}
