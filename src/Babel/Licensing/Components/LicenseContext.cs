using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace Babel.Licensing
{
    /// <summary>The context a license is validated in: its services, settings and usage name.</summary>
    public interface ILicenseContext
    {
        /// <summary>The usage name that usage restrictions compare with.</summary>
        string ContextName { get; }

        LicenseContextSettings Settings { get; }

        object GetService(Type serviceType);
    }

    /// <summary>Validation settings of a license context.</summary>
    public sealed class LicenseContextSettings
    {
        public LicenseContextSettings()
        {
            // On by default. A context has to clear it to stop the clock check.
            CheckSystemTimeRoollback = true;
        }

        /// <summary>When true, a clock set back makes dated licenses and restrictions expire.</summary>
        public bool CheckSystemTimeRoollback { get; set; }
    }

    /// <summary>A license context whose services are the toolkit's (<see cref="LicenseServices"/>).</summary>
    public abstract class BabelLicenseContext : ILicenseContext
    {
        /// <summary>
        /// One settings object for the life of the context, so changes made through Settings last
        /// across validations in it.
        /// </summary>
        private readonly LicenseContextSettings settings = new LicenseContextSettings();

        public abstract string ContextName { get; }

        public LicenseContextSettings Settings
        {
            get { return settings; }
        }

        /// <summary>
        /// Virtual so a derived context can serve its own services. The base asks the process-wide
        /// LicenseServices.
        /// </summary>
        public virtual object GetService(Type serviceType)
        {
            return LicenseServices.Current.GetService(serviceType);
        }
    }

    /// <summary>The toolkit's services: license builder providers and the machine services restrictions ask for.</summary>
    public sealed class LicenseServices
    {
        /// <summary>
        /// One instance per process. The constructor is private, so Current is the only way to
        /// reach it.
        /// </summary>
        private static readonly LicenseServices current = new LicenseServices();

        private readonly Dictionary<Type, Func<object>> services;
        private readonly ILicenseContext licenseContext = new DefaultLicenseContext();

        private LicenseServices()
        {
            // The builder-provider entries make a new provider on every lookup. The two machine
            // services hand back their Instance each time.
            services = new Dictionary<Type, Func<object>>
            {
                { typeof(ILicenseBuilderProvider<XmlLicense>), () => new LicenseBuilderProvider() },
                { typeof(ILicenseBuilderProvider<StringLicense>), () => new StringLicenseBuilderProvider() },
                { typeof(IEnvironmentInformation), () => EnvironmentInformation.Instance },
                { typeof(ISystemInformation), () => SystemInfoProvider.Instance }
            };
        }

        public static LicenseServices Current
        {
            get { return current; }
        }

        /// <summary>The context licenses are validated in when the caller gives none.</summary>
        public ILicenseContext LicenseContext
        {
            get { return licenseContext; }
        }

        /// <summary>Returns the service of the given type, or null.</summary>
        public object GetService(Type serviceType)
        {
            if (serviceType == null)
                throw new ArgumentNullException("serviceType");

            Func<object> create;
            // An unregistered type gives null, not an exception. Only a null type throws.
            return services.TryGetValue(serviceType, out create) ? create() : null;
        }
    }

    /// <summary>Finds the license of a licensed type.</summary>
    public interface ILicenseProvider
    {
        ILicense GetLicense(ILicenseContext context, Type type, object instance);
    }

    /// <summary>
    /// Validates the XML license file <see cref="LicenseFile"/> for a licensed type. The signature is verified with
    /// <see cref="SignatureProvider"/>, else with the one the context serves, else with the licensed assembly's strong name key.
    /// </summary>
    public class FileLicenseProvider : BabelLicenseProvider
    {
        /// <summary>The path of the license file.</summary>
        public static string LicenseFile { get; set; }

        /// <summary>The public key that verifies the license file.</summary>
        public ISignatureProvider SignatureProvider { get; set; }

        /// <summary>Returns the license of the file that holds for the type; null when there is no file.</summary>
        public override ILicense GetLicense(ILicenseContext context, Type type, object instance)
        {
            // LicenseFile is static, so every provider shares one path. A null or empty path, or a
            // missing file, gives null rather than an error.
            string path = LicenseFile;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;

            // The provider's own SignatureProvider wins. The context's service is asked only when
            // that is null, and the manager may still end up with none.
            XmlLicenseManager manager = new XmlLicenseManager { SignatureProvider = SignatureProvider };
            // With a null context, CurrentContext is left as the manager sets it.
            if (context != null)
            {
                manager.CurrentContext = context;
                if (manager.SignatureProvider == null)
                    manager.SignatureProvider = context.GetService(typeof(ISignatureProvider)) as ISignatureProvider;
            }
            // The file is read again on each call. Read and validation errors propagate to the
            // caller.
            return manager.Validate(File.ReadAllText(path), type, instance);
        }
    }
}

/// <summary>
/// A license context over a System.ComponentModel license context: services come from it first, then from the fallback context.
/// </summary>
internal sealed class ComponentModelLicenseContext : Babel.Licensing.ILicenseContext
{
    private readonly LicenseContext context;
    private readonly Babel.Licensing.LicenseContextSettings settings = new Babel.Licensing.LicenseContextSettings();

    public ComponentModelLicenseContext(LicenseContext context)
    {
        if (context == null)
            throw new ArgumentNullException("context");
        this.context = context;
    }

    public Babel.Licensing.ILicenseContext FallbackContext { get; set; }

    /// <summary>The usage mode of the component-model context ("Runtime" or "Designtime").</summary>
    public string ContextName
    {
        get { return context.UsageMode.ToString(); }
    }

    public Babel.Licensing.LicenseContextSettings Settings
    {
        // The fallback's settings win whenever it has some. This object's own settings are used
        // only without them.
        get { return FallbackContext != null && FallbackContext.Settings != null ? FallbackContext.Settings : settings; }
    }

    public object GetService(Type serviceType)
    {
        // The component-model context is asked first, and the fallback only when that gives null.
        // A type both serve therefore comes from the component-model context.
        object service = context.GetService(serviceType);
        if (service == null && FallbackContext != null)
            service = FallbackContext.GetService(serviceType);
        return service;
    }
}

/// <summary>A System.ComponentModel license over a toolkit license.</summary>
internal sealed class ComponentModelLicense : License
{
    private Babel.Licensing.ILicense license;

    public ComponentModelLicense(Babel.Licensing.ILicense license)
    {
        if (license == null)
            throw new ArgumentNullException("license");
        this.license = license;
    }

    /// <summary>The license id.</summary>
    public override string LicenseKey
    {
        get { return license != null ? license.Id : null; }
    }

    public override void Dispose()
    {
        IDisposable disposable = license as IDisposable;
        if (disposable != null)
            disposable.Dispose();
        // After this, LicenseKey returns null, and a second Dispose does nothing.
        license = null;
    }
}
