/// <summary>
/// Supplies a new XML license builder instance on each GetLicenseBuilder call.
/// </summary>
internal sealed class LicenseBuilderProvider : Babel.Licensing.ILicenseBuilderProvider<Babel.Licensing.XmlLicense>
{
    public Babel.Licensing.ILicenseBuilder GetLicenseBuilder()
    {
        return new Babel.Licensing.XmlLicenseBuilder();
    }
}
