using Babel.Licensing;

internal sealed class StringLicenseBuilderProvider : ILicenseBuilderProvider<StringLicense>, ILicenseBuilderProvider
{
    /// <summary>
    /// Gets the license builder.
    /// </summary>
    public ILicenseBuilder GetLicenseBuilder() => new StringLicenseBuilder();
}
