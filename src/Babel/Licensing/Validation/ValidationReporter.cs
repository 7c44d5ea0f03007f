using System;
using System.Collections.Generic;
using System.Linq;
using Babel.Licensing;

/// <summary>
/// Validates licenses: each license's expiry, its components and each restriction become a <see cref="LicenseFault"/>.
/// Derived validators validate a license text of their format.
/// </summary>
internal abstract class ValidationReporter
{
    /// <summary>The factory that creates the restrictions and signature providers a license names.</summary>
    public ILicenseFactory LicenseFactory { get; set; }

    /// <summary>Validates a license text and returns the license that holds.</summary>
    public abstract ILicense ValidateLicense(string licenseText, ILicenseContext context, Type type, object instance);

    /// <summary>Checks that the provider can verify: it holds a public key.</summary>
    public static void CheckSignatureProvider(ISignatureProvider provider, Type type)
    {
        // With no provider there is no signature to check.
        if (provider == null)
            throw LicenseErrors.NoSignature.ToException(null);

        // Only providers that implement IRSAKeys are checked for a key. Any other kind passes.
        IRSAKeys keys = provider as IRSAKeys;
        if (keys != null && !keys.HasPublicKey)
            throw LicenseErrors.NoPublicKey.ToException(null);
    }

    /// <summary>
    /// A signed license text is verified with the strong name key of the licensed type's assembly, never with a key
    /// the text carries itself: without a type there is no key (NoPublicKey), an assembly without a strong name gives
    /// none (AssemblyNotSigned), a text signed with another key fails verification. Null when the text is unsigned.
    /// </summary>
    public static ISignatureProvider GetTrustedSignatureProvider(ISignatureProvider documentProvider, Type type)
    {
        // An unsigned text gives null, and the caller decides whether an unsigned text is
        // accepted.
        if (documentProvider == null)
            return null;
        if (type == null)
            throw LicenseErrors.NoPublicKey.ToException(null);

        byte[] strongNameKey = ByteUtilities.GetPublicKeyOfType(type);
        if (strongNameKey == null)
            throw LicenseErrors.AssemblyNotSigned.ToException(null);
        // The returned provider has the same kind as the document's: an XML signature document
        // gets the strong-name key in XML signature form.
        if (documentProvider is XmlDigitalSignature)
            return RSASignature.FromStrongNamePublicKey(strongNameKey).ToXmlDigitalSignature();
        // Any other provider kind cannot be paired with the strong-name key, so it is rejected.
        if (!(documentProvider is RSASignature))
            throw LicenseErrors.InvalidSignature.ToException(null);

        return RSASignature.FromStrongNamePublicKey(strongNameKey);
    }

    /// <summary>Validates one license of a set: expiry, clock, components, then each restriction.</summary>
    public static LicenseFault ValidateLicense(XmlLicense license, ILicenseContext context, Type type, object instance)
    {
        if (license == null)
            throw new ArgumentNullException("license");

        LicenseFault fault = Validate(license, context, type, instance);
        if (!fault.IsValid())
            fault.LicenseText = license.LicenseText;
        return fault;
    }

    /// <summary>The exception for a set in which no license holds: one inner exception per license.</summary>
    public static Exception CreateLicenseNotValidException(IList<LicenseFault> faults)
    {
        if (faults == null)
            throw new ArgumentNullException("faults");

        // This makes one inner exception per fault, in list order. An empty list gives an
        // AggregateException with no inner exceptions.
        Exception[] errors = faults.Select(fault => fault.ToException(null)).ToArray();
        return new BabelLicenseException(LicenseStatus.MultipleLicenseValidationErrors, new AggregateException(errors));
    }

    private static LicenseFault Validate(ILicense license, ILicenseContext context, Type type, object instance)
    {
        try
        {
            // The clock check runs only for licenses that expire. It comes before the date
            // comparison, because a clock set back would make an expired date look current.
            if (license.ExpireDate.HasValue)
            {
                if (IsClockRolledBack(context))
                    return new LicenseFault(13);
                // Both sides are compared in UTC. ToUniversalTime treats an Unspecified kind as
                // local time.
                if (license.ExpireDate.Value.ToUniversalTime() < DateTime.UtcNow)
                    return new LicenseFault(9);
            }

            // Without a type the component list is never checked.
            if (type != null && !IsComponentLicensed(license, type))
                return new LicenseFault(6);

            foreach (Restriction restriction in license.Restrictions)
            {
                // A restriction without its own id takes the license id. This changes the
                // license's restriction objects.
                if (string.IsNullOrEmpty(restriction.Id))
                    restriction.Id = license.Id;

                // The first failing restriction ends the loop, so later restrictions are not
                // validated.
                LicenseFault fault = LicenseFault.FromValidationResult(restriction, restriction.Validate(context, type, instance));
                if (!fault.IsValid())
                    return fault;
            }

            return LicenseErrors.Valid;
        }
        catch (Exception e)
        {
            // Any exception becomes a code 0 fault instead of propagating. This includes those
            // from restriction.Validate and the unsupported-result ArgumentException.
            return LicenseFault.FromException(e);
        }
    }

    private static bool IsClockRolledBack(ILicenseContext context)
    {
        // A missing context, missing settings, the option switched off or a missing service all
        // count as "not rolled back".
        if (context == null || context.Settings == null || !context.Settings.CheckSystemTimeRoollback)
            return false;

        IEnvironmentInformation environment = context.GetService(typeof(IEnvironmentInformation)) as IEnvironmentInformation;
        return environment != null && environment.IsSystemClockRollback;
    }

    /// <summary>A license that lists components covers only those (by full name or name, '*' and '?' allowed).</summary>
    private static bool IsComponentLicensed(ILicense license, Type type)
    {
        // An empty component list covers every type.
        if (license.Components.Count == 0)
            return true;

        foreach (string component in license.Components)
        {
            // Blank entries are skipped, so a list holding only blank entries covers nothing.
            if (ByteUtilities.IsBlank(component))
                continue;

            string name = component.Trim();
            // Exact names are compared ignoring case, against the full name or the short name.
            // Wildcards are matched against the full name only.
            if (string.Equals(name, type.FullName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, type.Name, StringComparison.OrdinalIgnoreCase))
                return true;

            if (WildcardRegex.ContainsWildcardChars(name) && new WildcardRegex(name).IsMatch(type.FullName))
                return true;
        }
        return false;
    }
}
