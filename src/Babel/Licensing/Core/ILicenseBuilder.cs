using System.Collections.Generic;
using System.IO;

namespace Babel.Licensing
{
    /// <summary>Writes, signs, loads and verifies a set of licenses in one format.</summary>
    public interface ILicenseBuilder
    {
        /// <summary>
        /// The key the builder signs and verifies with.
        /// </summary>
        ISignatureProvider SignatureProvider { get; set; }

        void AddOrUpdate(ILicense license);

        bool Remove(ILicense license);

        /// <summary>
        /// The licenses currently held, including those added by AddOrUpdate or Load.
        /// </summary>
        IEnumerable<ILicense> ToLicenses();

        void Sign();

        bool Validate();

        void Load(Stream stream);

        void Save(Stream stream);
    }

    /// <summary>Hands out a builder for one kind of license.</summary>
    public interface ILicenseBuilderProvider
    {
        ILicenseBuilder GetLicenseBuilder();
    }

    /// <summary>Hands out a builder for licenses of type <typeparamref name="T"/>.</summary>
    public interface ILicenseBuilderProvider<T> : ILicenseBuilderProvider where T : ILicense
    {
    }

    /// <summary>A builder that can write its licenses as readable text.</summary>
    public interface IReadableLicenseString
    {
        string ToReadableString(string format);
    }
}
