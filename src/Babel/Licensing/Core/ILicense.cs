using System;
using System.Collections.Generic;

namespace Babel.Licensing
{
    /// <summary>A license: its data, the assemblies and components it covers, its fields, features and restrictions.</summary>
    public interface ILicense
    {
        string Id { get; set; }

        string Type { get; set; }

        /// <summary>
        /// Nullable, so a license can carry no such date.
        /// </summary>
        DateTime? IssueDate { get; set; }

        DateTime? ExpireDate { get; set; }

        DateTime? SupportExpireDate { get; set; }

        Licensee Licensee { get; set; }

        Product Product { get; set; }

        /// <summary>
        /// Get-only collections: callers change their contents, never replace them.
        /// </summary>
        ICollection<string> Assemblies { get; }

        ICollection<string> Components { get; }

        ICollection<Field> Fields { get; }

        ICollection<Feature> Features { get; }

        ICollection<Restriction> Restrictions { get; }
    }
}
