/*
 * Checks whether types are licensed by finding a provider for each type and asking it for a
 * license. BabelLicenseManager keeps two static dictionaries, guarded by one lock, that cache
 * providers per licensed type. It finds a provider through explicit registration or the type's
 * LicenseProviderAttribute. When no instance is given, it also walks up the base types. Failures
 * surface as BabelLicenseException, which carries a status and the licensed type.
 * BabelLicenseProvider adapts the ILicenseProvider contract to System.ComponentModel's
 * LicenseProvider. The two event-args classes carry a name that a handler answers with a
 * restriction or signature provider.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Babel.Licensing
{
    public class BabelLicenseException : Exception
    {
        /// <summary>
        /// Only the status and type constructors assign this, so the message-only constructors
        /// leave it at the enum's default value.
        /// </summary>
        private readonly LicenseStatus status;
        private Type licensedType;
        private object instance;
        public LicenseStatus Status { get => status; }
        public Type LicensedType { get => licensedType; }

        public BabelLicenseException()
        {
        }

        public BabelLicenseException(
            string message)
            : base(message)
        {
        }

        public BabelLicenseException(
            string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public BabelLicenseException(
            LicenseStatus status)
            : base(LicenseMessages.GetStatusMessage(status))
        {
            this.status = status;
        }

        public BabelLicenseException(
            LicenseStatus status, Exception innerException)
            : base(LicenseMessages.GetStatusMessage(status), innerException)
        {
            this.status = status;
        }

        /// <summary>
        /// A restriction name X yields the status message followed by " (X)". A null name gives the
        /// plain status message, as in the two-argument form.
        /// </summary>
        public BabelLicenseException(
            LicenseStatus status, string restrictionName, Exception innerException)
            : base(restrictionName == null
                ? LicenseMessages.GetStatusMessage(status)
                : LicenseMessages.GetStatusMessage(status) + " (" + restrictionName + ")", innerException)
        {
            this.status = status;
        }

        /// <summary>
        /// Chains with a null instance, so the resulting exception always reports
        /// ComponentNotLicensed.
        /// </summary>
        public BabelLicenseException(Type type)
            : this(
                type, null,
                LicenseMessages.FormatMessage(
                    "Licensed type \"{0}\" is not licensed.", new object[] { type.FullName }))
        {
        }

        /// <summary>
        /// The instance must be non-null because its runtime type name goes into the message.
        /// </summary>
        public BabelLicenseException(Type type, object instance)
            : this(
                type, null, LicenseMessages.FormatMessage(
                    "Licensed type \"{0}\" is not allowed in type \"{1}\".",
                    new object[] { type.FullName, instance.GetType().FullName }))
        {
        }

        public BabelLicenseException(Type type, object instance, string message)
            : base(message)
        {
            licensedType = type;
            this.instance = instance;
            status = LicenseStatus.ComponentNotLicensed;
        }

        public BabelLicenseException(Type type, object instance, string message, Exception innerException)
            : base(message, innerException)
        {
            licensedType = type;
            this.instance = instance;
            status = LicenseStatus.ComponentNotLicensed;
        }

        /// <summary>
        /// Reads back the three keys written by GetObjectData, so the key names in both methods
        /// must stay identical.
        /// </summary>
        protected BabelLicenseException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            status = (LicenseStatus)info.GetInt32("Status");
            licensedType = (Type)info.GetValue("LicensedType", typeof(Type));
            instance = info.GetValue("Instance", typeof(object));
        }

        /// <summary>
        /// Extends the base serialized state with status, licensed type and instance under the keys
        /// the deserialization constructor expects.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(
            SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("Status", (int)status, typeof(int));
            info.AddValue("LicensedType", licensedType);
            info.AddValue("Instance", instance);
        }
    }
    public sealed class BabelLicenseManager
    {
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Keyed by the provider's runtime class, so one provider object is reused for every
        /// licensed type whose attribute names that class.
        /// </summary>
        private static volatile Dictionary<Type, object> providerInstances;
        /// <summary>
        /// Maps a licensed type to its provider. A null value records that no provider was found,
        /// so the attribute lookup is not repeated for that type.
        /// </summary>
        private static volatile Dictionary<Type, ILicenseProvider> providers;

        public static ILicenseContext CurrentContext
        {
            get { return LicenseServices.Current.LicenseContext; }
        }

        /// <summary>
        /// Overwrites any cached or attribute-derived provider for the type. Passing null makes the
        /// check skip the provider step for that type.
        /// </summary>
        public static void RegisterLicenseProvider(Type type, ILicenseProvider provider)
        {
            SetProvider(type, provider);
        }

        /// <summary>
        /// The license is disposed before returning, so this form only reports success or throws.
        /// Provider exceptions propagate because allowExceptions is true.
        /// </summary>
        public static void Validate(Type type)
        {
            ILicense license;
            if (!CheckLicense(type, null, true, out license))
            {
                throw new BabelLicenseException(type);
            }
            if (license is IDisposable)
            {
                ((IDisposable)license).Dispose();
            }
        }

        /// <summary>
        /// Unlike the single-argument form, the license is handed to the caller, who then owns its
        /// disposal.
        /// </summary>
        public static ILicense Validate(Type type, object instance)
        {
            ILicense license;
            if (!CheckLicense(type, instance, true, out license))
            {
                throw new BabelLicenseException(type, instance);
            }
            return license;
        }

        /// <summary>
        /// Provider exceptions are swallowed and count as unlicensed, because allowExceptions is
        /// false.
        /// </summary>
        public static bool IsLicensed(Type type)
        {
            ILicense license;
            bool result = CheckLicense(type, null, false, out license);
            if (license is IDisposable)
            {
                ((IDisposable)license).Dispose();
            }
            return result;
        }

        public static bool IsValid(Type type)
        {
            ILicense license;
            bool result = CheckLicense(type, null, false, out license);
            if (license is IDisposable)
            {
                ((IDisposable)license).Dispose();
            }
            return result;
        }

        /// <summary>
        /// Returns the license without disposing it, so the caller must dispose it when it is
        /// IDisposable.
        /// </summary>
        public static bool IsValid(Type type, object instance, out ILicense license)
        {
            return CheckLicense(type, instance, false, out license);
        }

        private static bool CheckLicense(Type type, object instance, bool allowExceptions, out ILicense license)
        {
            return CheckLicense(CurrentContext, type, instance, allowExceptions, out license);
        }

        private static bool CheckLicense(
            ILicenseContext context, Type type, object instance, bool allowExceptions, out ILicense license)
        {
            license = null;
            ILicenseProvider provider = GetProvider(type);
            // GetProvider returns null both for an absent entry and for a cached null.
            // IsProviderRegistered tells them apart so the attribute scan runs only on the first
            // check of a type.
            if (provider == null && !IsProviderRegistered(type))
            {
                LicenseProviderAttribute attribute =
                    (LicenseProviderAttribute)ByteUtilities.GetAttribute(
                        type, typeof(LicenseProviderAttribute), false);
                if (attribute != null)
                {
                    Type providerType = attribute.LicenseProvider;
                    // Reuses an existing provider object of the same class before creating a new
                    // one.
                    provider = GetProviderInstance(providerType);
                    if (provider == null)
                    {
                        provider = (ILicenseProvider)ByteUtilities.CreateInstance(providerType);
                    }
                }
                // Cached even when null, so a type without the attribute is scanned only once.
                SetProvider(type, provider);
            }
            if (provider != null)
            {
                try
                {
                    license = provider.GetLicense(context, type, instance);
                }
                catch (Exception)
                {
                    // Without allowExceptions, a throwing provider leaves license null and the
                    // check fails below.
                    if (allowExceptions)
                    {
                        throw;
                    }
                }
                // A type with no provider passes this level without a license.
                if (license == null)
                {
                    return false;
                }
            }
            // With an instance only the given type is checked, and its license is returned to the
            // caller.
            if (instance != null)
            {
                return true;
            }
            // Without an instance every ancestor is checked too. For C : B : object, the check
            // takes C's license, disposes it, then checks B. B's base is object, so that call
            // returns true with B's license, which is then disposed here. The result is B's result
            // with a null license.
            Type baseType = type.BaseType;
            if (baseType == typeof(object) || baseType == null)
            {
                return true;
            }
            if (license is IDisposable)
            {
                ((IDisposable)license).Dispose();
            }
            bool result = CheckLicense(context, baseType, null, allowExceptions, out license);
            if (license is IDisposable)
            {
                ((IDisposable)license).Dispose();
            }
            // After a recursive check the caller never receives a license, even on success.
            license = null;
            return result;
        }

        /// <summary>
        /// Reads under the lock because SetProvider may replace or create the dictionary
        /// concurrently.
        /// </summary>
        private static ILicenseProvider GetProviderInstance(Type providerType)
        {
            lock (syncRoot)
            {
                object provider;
                if (providerInstances != null && providerInstances.TryGetValue(providerType, out provider))
                {
                    return (ILicenseProvider)provider;
                }
                return null;
            }
        }

        /// <summary>
        /// The last provider registered for a given provider class becomes the shared instance for
        /// later attribute lookups.
        /// </summary>
        private static void SetProvider(Type type, ILicenseProvider provider)
        {
            lock (syncRoot)
            {
                if (providers == null)
                {
                    providers = new Dictionary<Type, ILicenseProvider>();
                }
                providers[type] = provider;
                if (provider == null)
                {
                    return;
                }
                if (providerInstances == null)
                {
                    providerInstances = new Dictionary<Type, object>();
                }
                // Indexer assignment replaces any earlier instance of the same class instead of
                // throwing.
                providerInstances[provider.GetType()] = provider;
            }
        }

        private static bool IsProviderRegistered(Type type)
        {
            lock (syncRoot)
            {
                return providers != null && providers.ContainsKey(type);
            }
        }

        private static ILicenseProvider GetProvider(Type type)
        {
            lock (syncRoot)
            {
                ILicenseProvider provider;
                return providers != null && providers.TryGetValue(type, out provider)
                           ? provider
                           : null;
            }
        }
    }
    public abstract class BabelLicenseProvider : LicenseProvider, ILicenseProvider
    {
        public abstract ILicense GetLicense(
            ILicenseContext context, Type type, object instance);

        /// <summary>
        /// Lets System.ComponentModel's license manager drive this provider. The ComponentModel
        /// context is wrapped, with the current Babel context set as fallback, and the result is
        /// turned into a License. A null context yields null without consulting the provider.
        /// </summary>
        public override License GetLicense(
            LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            if (context == null)
            {
                return null;
            }
            try
            {
                ComponentModelLicenseContext licenseContext = new ComponentModelLicenseContext(context);
                licenseContext.FallbackContext = LicenseServices.Current.LicenseContext;
                ILicense license = GetLicense(licenseContext, type, instance);
                if (license != null)
                {
                    // Returns the license unchanged if it already derives from License; otherwise
                    // it is wrapped.
                    return license as License ?? new ComponentModelLicense(license);
                }
            }
            catch (Exception ex)
            {
                if (allowExceptions)
                {
                    // Any exception is rethrown as LicenseException carrying the type, instance
                    // and original message.
                    throw new LicenseException(type, instance, ex.Message, ex);
                }
            }
            return null;
        }
    }
    public class CreateCustomRestrictionEventArgs : EventArgs
    {
        private string restrictionName;
        private Restriction restriction;
        public string RestrictionName { get => restrictionName; }

        /// <summary>
        /// Left null by the constructor; a handler assigns the restriction created for
        /// RestrictionName.
        /// </summary>
        public Restriction Restriction
        {
            get => restriction;
            set => restriction = value;
        }

        /// <summary>
        /// A null name is rejected, so RestrictionName is never null.
        /// </summary>
        public CreateCustomRestrictionEventArgs(string restrictionName)
        {
            if (restrictionName == null)
            {
                throw new ArgumentNullException("restrictionName");
            }
            this.restrictionName = restrictionName;
        }
    }
    public class CreateCustomSignatureProviderEventArgs : EventArgs
    {
        private string algorithmName;
        private ISignatureProvider signatureProvider;
        public string AlgorithmName { get => algorithmName; }

        /// <summary>
        /// Starts null; a handler is expected to set the provider for AlgorithmName.
        /// </summary>
        public ISignatureProvider SignatureProvider
        {
            get => signatureProvider;
            set => signatureProvider = value;
        }

        /// <summary>
        /// A null algorithm name is rejected, so AlgorithmName is never null.
        /// </summary>
        public CreateCustomSignatureProviderEventArgs(
            string algorithmName)
        {
            if (algorithmName == null)
            {
                throw new ArgumentNullException("algorithmName");
            }
            this.algorithmName = algorithmName;
        }
    }
}
