using System;
using System.Collections.Generic;
using System.Linq;

namespace Babel.Licensing
{
    /// <summary>A license read from or written to an XML license set.</summary>
    public sealed class XmlLicense : ILicense
    {
        /// <summary>
        /// Each collection is created once and handed out directly through its ICollection
        /// property. Callers add to and remove from it but cannot replace it, so it is never null.
        /// </summary>
        private readonly List<string> assemblies = new List<string>();
        private readonly List<string> components = new List<string>();
        private readonly List<Field> fields = new List<Field>();
        private readonly List<Feature> features = new List<Feature>();
        private readonly List<Restriction> restrictions = new List<Restriction>();

        /// <summary>Creates an empty license to be built.</summary>
        public XmlLicense()
        {
        }

        /// <summary>Creates a license read from the given license text.</summary>
        /// <param name="licenseText">The text of the license set the license comes from.</param>
        public XmlLicense(string licenseText)
        {
            // Only this constructor sets LicenseText. A license built with the parameterless
            // constructor keeps it null.
            LicenseText = licenseText;
        }

        /// <summary>The text of the license set the license was read from, if any.</summary>
        public string LicenseText { get; private set; }

        public string Id { get; set; }

        public string Type { get; set; }

        public DateTime? IssueDate { get; set; }

        public DateTime? ExpireDate { get; set; }

        public DateTime? SupportExpireDate { get; set; }

        public Licensee Licensee { get; set; }

        public Product Product { get; set; }

        public ICollection<string> Assemblies { get { return assemblies; } }

        public ICollection<string> Components { get { return components; } }

        public ICollection<Field> Fields { get { return fields; } }

        public ICollection<Feature> Features { get { return features; } }

        public ICollection<Restriction> Restrictions { get { return restrictions; } }

        /// <summary>True when the license carries a trial restriction.</summary>
        public bool IsTrial
        {
            // Restrictions are matched by type, not by name, so any TrialRestriction or subclass
            // makes the license a trial.
            get { return restrictions.OfType<TrialRestriction>().Any(); }
        }
    }

    /// <summary>The person or company a license is issued to.</summary>
    public sealed class Licensee
    {
        public Licensee()
        {
        }

        /// <summary>Copies another licensee.</summary>
        public Licensee(Licensee other)
        {
            // Strings are shared, but Data is cloned so the copy's bytes are independent. Null
            // Data stays null.
            if (other == null)
                throw new ArgumentNullException("other");

            Id = other.Id;
            Name = other.Name;
            Company = other.Company;
            Url = other.Url;
            ContactInfo = other.ContactInfo;
            if (other.Data != null)
                Data = (byte[])other.Data.Clone();
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Company { get; set; }

        public string Url { get; set; }

        public string ContactInfo { get; set; }

        public byte[] Data { get; set; }
    }

    /// <summary>The product a license is issued for.</summary>
    public sealed class Product
    {
        public Product()
        {
        }

        /// <summary>Copies another product.</summary>
        public Product(Product other)
        {
            // Every member is a string, so copying the values gives a fully independent product.
            if (other == null)
                throw new ArgumentNullException("other");

            Id = other.Id;
            Name = other.Name;
            Version = other.Version;
            Url = other.Url;
            Copyright = other.Copyright;
            Description = other.Description;
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public string Url { get; set; }

        public string Copyright { get; set; }

        public string Description { get; set; }
    }

    /// <summary>The assembly name that stands for any assembly.</summary>
    internal static class XmlAssemblyDefinitions
    {
        /// <summary>
        /// An assembly entry equal to "*" stands for any assembly.
        /// </summary>
        public const string WildCard = "*";
    }

    /// <summary>The component name that stands for any component.</summary>
    internal static class XmlComponentDefinitions
    {
        /// <summary>
        /// A component entry equal to "*" stands for any component.
        /// </summary>
        public const string WildCard = "*";
    }
}
