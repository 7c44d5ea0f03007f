
/*
 * Turns license validation results into user-facing text: a status code is looked up to its
 * localized string, and a message name is resolved to a localized format pattern that is then
 * filled with arguments.
 */
using Babel.Licensing;



internal static class LicenseMessages
{
    public static string GetStatusMessage(LicenseStatus code)
    {
        switch (code)
        {
            case LicenseStatus.InternalError:       return LocalizedStrings.InternalError;
            case LicenseStatus.TimeRollback:        return LocalizedStrings.TimeRollback;
            case LicenseStatus.LicenseExpired:      return LocalizedStrings.LicenseExpired;
            case LicenseStatus.BadLicenseFormat:    return LocalizedStrings.BadLicenseFormat;
            case LicenseStatus.AssemblyNotLicensed: return LocalizedStrings.AssemblyNotLicensed;
            case LicenseStatus.AssemblyNotSigned:   return LocalizedStrings.AssemblyNotSigned;
            case LicenseStatus.NoSignature:         return LocalizedStrings.NoSignature;
            case LicenseStatus.NoPublicKey:         return LocalizedStrings.NoPublicKey;
            case LicenseStatus.InvalidSignature:    return LocalizedStrings.InvalidSignature;
            case LicenseStatus.BadRestrictionFormat:return LocalizedStrings.BadRestrictionFormat;
            case LicenseStatus.InvalidRestriction:  return LocalizedStrings.InvalidRestriction;
            case LicenseStatus.RestrictionExpired:  return LocalizedStrings.RestrictionExpired;
            case LicenseStatus.ComponentNotLicensed:return LocalizedStrings.ComponentNotLicensed;
            case LicenseStatus.MultipleLicenseValidationErrors:
                                                    return LocalizedStrings.MultipleLicenseValidationErrors;
            // Any status without a case here yields an empty string rather than an exception, so
            // callers simply get no text for it.
            default:                                return string.Empty;
        }
    }
    /// <summary>
    /// Only two names map to localized patterns; any other name is itself used as the format
    /// string, so braces in it must match the supplied args or string.Format throws
    /// FormatException.
    /// </summary>
    public static string FormatMessage(string name, params object[] args)
    {
        string format = null;

        // The == comparison is ordinal and case-sensitive, so "hostresolutionerror" falls through
        // to the literal-name path.
        if      (name == "HostResolutionError") format = LocalizedStrings.HostResolutionError;
        else if (name == "MaximumVersionIs")    format = LocalizedStrings.MaximumVersionIs;

        if (format == null) format = name;
        return string.Format(format, args);
    }
}
