using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Management;
using System.Security.Cryptography;
using System.Xml.Schema;
using System.Security;
using System.Security.Cryptography.X509Certificates;

internal sealed class LicenseBuilderProvider : Babel.Licensing.ILicenseBuilderProvider<Babel.Licensing.XmlLicense>
{
    public Babel.Licensing.ILicenseBuilder GetLicenseBuilder()
    {
        return new Babel.Licensing.XmlLicenseBuilder();
    }
}
