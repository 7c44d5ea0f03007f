using System.Collections.Generic;
using Babel.Licensing;

/// <summary>A loaded set of licenses.</summary>
internal interface ILicenseSource
{
    IEnumerable<ILicense> Licenses { get; }
}

/// <summary>A factory bound to a validation: it also creates restrictions from their XML.</summary>
internal interface IBoundFactory : ILicenseFactory
{
    /// <summary>
    /// Unlike CreateRestriction(name), this also takes the restriction's stored XML.
    /// </summary>
    Restriction CreateRestriction(string type, string restrictionXml);
}
