/// <summary>The messages of the license statuses and of the formatted license messages.</summary>
internal static class LocalizedStrings
{
    /// <summary>
    /// These are compile-time constants, so their text is copied into every caller when it is
    /// compiled. Messages without a placeholder are used exactly as written.
    /// </summary>
    public const string InternalError = "An internal error occurred while validating the license.";
    public const string TimeRollback = "The system clock has been set back.";
    public const string LicenseExpired = "The license has expired.";
    public const string BadLicenseFormat = "The license format is not valid.";
    public const string AssemblyNotLicensed = "The assembly is not licensed.";
    public const string AssemblyNotSigned = "The licensed assembly has no strong name.";
    public const string NoSignature = "The license is not signed.";
    public const string NoPublicKey = "No public key is available to verify the license signature.";
    public const string InvalidSignature = "The license signature is not valid.";
    public const string BadRestrictionFormat = "A license restriction has a bad format.";
    public const string InvalidRestriction = "A license restriction is not satisfied.";
    public const string RestrictionExpired = "A license restriction has expired.";
    public const string ComponentNotLicensed = "The component is not licensed.";
    /// <summary>
    /// This message describes a set of licenses as a whole, not one license in it.
    /// </summary>
    public const string MultipleLicenseValidationErrors = "None of the licenses is valid.";
    /// <summary>
    /// Takes one format argument in place of {0}, the host name. The escaped quotes make the name
    /// appear in double quotes.
    /// </summary>
    public const string HostResolutionError = "The host \"{0}\" could not be resolved.";
    /// <summary>
    /// Takes one format argument in place of {0}, the highest licensed version.
    /// </summary>
    public const string MaximumVersionIs = "The maximum licensed version is {0}.";
}

/// <summary>Messages of the exceptions the restrictions throw.</summary>
internal static class ExceptionMessages
{
    /// <summary>
    /// Used when a restriction needs the system information service and the license context does
    /// not offer it.
    /// </summary>
    public const string MissingSystemInformation = "The license context provides no system information service.";
}
