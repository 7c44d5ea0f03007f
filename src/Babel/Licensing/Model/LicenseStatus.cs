using System;

namespace Babel.Licensing
{
    /// <summary>Why a license validation failed.</summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// InternalError is 0, so a default status reads as InternalError. The other members take
        /// consecutive values, so inserting one renumbers every later member.
        /// </summary>
        InternalError = 0,
        TimeRollback,
        LicenseExpired,
        BadLicenseFormat,
        AssemblyNotLicensed,
        AssemblyNotSigned,
        NoSignature,
        NoPublicKey,
        InvalidSignature,
        BadRestrictionFormat,
        InvalidRestriction,
        RestrictionExpired,
        ComponentNotLicensed,
        MultipleLicenseValidationErrors
    }

    /// <summary>The outcome of a restriction's validation.</summary>
    public enum ValidationResult
    {
        /// <summary>
        /// Valid is 0, so default(ValidationResult) reads as Valid.
        /// </summary>
        Valid = 0,
        Invalid,
        Expired,
        BadFormat,
        NotExist
    }

    /// <summary>The names under which the toolkit's restrictions are stored in a license.</summary>
    public static class RestrictionTypes
    {
        /// <summary>
        /// BetaRestriction and DomainRestriction return these constants as their Name.
        /// </summary>
        public const string Trial = "Trial";

        public const string Hardware = "Hardware";

        public const string Beta = "Beta";

        public const string Domain = "Domain";
    }

    /// <summary>Why one license of a set did not validate.</summary>
    public sealed class LicenseValidationResult
    {
        /// <summary>
        /// Only the license text is required; exception may be null.
        /// </summary>
        public LicenseValidationResult(string licenseText, Exception exception)
        {
            if (licenseText == null)
                throw new ArgumentNullException("licenseText");

            LicenseText = licenseText;
            Exception = exception;
        }

        public string LicenseText { get; private set; }

        public Exception Exception { get; private set; }

        /// <summary>The name of the restriction that failed, if a restriction failed.</summary>
        public string Restriction { get; set; }
    }
}

namespace Babel.Properties
{
    /// <summary>Argument names and signature names shared by the toolkit.</summary>
    internal static class Constants
    {
        // The numbered constants stand in for hidden strings and hold StringDecoder's placeholder.
        public const string Id36430 = "(hidden string)";

        public const string Id46250 = "(hidden string)";

        public const string Id49101 = "(hidden string)";

        public const string Id51677 = "(hidden string)";

        public const string RSAAlgorithmName = "RSA";

        public const string RSAElementName = "RSAKeyValue";
    }
}
