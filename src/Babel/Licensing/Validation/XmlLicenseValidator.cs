using System;
using Babel.Licensing;

/// <summary>
/// Validates XML licenses.
/// </summary>
internal sealed class XmlLicenseValidator : ValidationReporter
{
    /// <summary>
    /// Each call creates a new XmlLicenseManager with this reporter's LicenseFactory and the given
    /// context, and returns its result.
    /// </summary>
    public override ILicense ValidateLicense(string licenseText, ILicenseContext context, Type type, object instance)
    {
        return new XmlLicenseManager { LicenseFactory = LicenseFactory, CurrentContext = context }.Validate(licenseText, type, instance);
    }
}
