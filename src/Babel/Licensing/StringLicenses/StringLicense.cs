using System;
using System.Collections.Generic;

namespace Babel.Licensing
{
    /// <summary>
    ///   Represents a license written as a compact string by <see cref="StringLicenseBuilder" />.
    /// </summary>
    public sealed class StringLicense : ILicense
    {
        /// <summary>
        ///   The number of random bytes that mask a string license unless a builder sets another size.
        /// </summary>
        public const int DefaultMaskSize = 4;

        /// <summary>
        /// Null for a license built in code; only the string constructor sets it.
        /// </summary>
        private readonly string _text;

        /// <summary>
        /// The collection properties hand out these lists themselves, so callers add and remove
        /// entries in place.
        /// </summary>
        private readonly List<string> _assemblies = new List<string>();

        private readonly List<string> _components = new List<string>();

        private readonly List<Field> _fields = new List<Field>();

        private readonly List<Feature> _features = new List<Feature>();

        private readonly List<Restriction> _restrictions = new List<Restriction>();

        /// <summary>
        ///   Initialises a new, empty license.
        /// </summary>
        public StringLicense()
        {
        }

        /// <summary>
        ///   Initialises a license read from the specified license string.
        /// </summary>
        /// <param name="text">The license string the license was read from.</param>
        public StringLicense(string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");

            _text = text;
        }

        public string Id { get; set; }

        public string Type { get; set; }

        public DateTime? IssueDate { get; set; }

        public DateTime? ExpireDate { get; set; }

        public DateTime? SupportExpireDate { get; set; }

        public Licensee Licensee { get; set; }

        public Product Product { get; set; }

        public ICollection<string> Assemblies
        {
            get { return _assemblies; }
        }

        public ICollection<string> Components
        {
            get { return _components; }
        }

        public ICollection<Field> Fields
        {
            get { return _fields; }
        }

        public ICollection<Feature> Features
        {
            get { return _features; }
        }

        public ICollection<Restriction> Restrictions
        {
            get { return _restrictions; }
        }

        /// <summary>
        ///   Returns the license string this license was read from, or its id for a license not read from a string.
        /// </summary>
        public override string ToString()
        {
            // Never returns null: falls back to Id, and then to an empty string.
            return _text ?? Id ?? string.Empty;
        }
    }

    /// <summary>
    ///   The text encodings a string license can be written in.
    /// </summary>
    public enum StringFormat
    {
        /// <summary>Base32: letters and digits only, case insensitive.</summary>
        Base32,

        /// <summary>Ascii85: shorter, with punctuation characters.</summary>
        Ascii
    }
}
