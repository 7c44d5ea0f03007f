using System;
using Babel.Licensing;

/// <summary>
/// A license validation fault.
/// </summary>
internal sealed class LicenseFault
{
    /// <summary>
    /// The fault code.
    /// </summary>
    private int code;

    /// <summary>
    /// This is set only for failing faults, by ValidationReporter.ValidateLicense.
    /// ToValidationResult turns null into an empty string.
    /// </summary>
    private string licenseText;

    private string restrictionId;

    private string restrictionName;

    private Exception innerException;

    /// <summary>
    /// Initializes a new license validation fault.
    /// </summary>
    /// <param name="code">The fault code.</param>
    public LicenseFault(int code)
    {
        this.code = code;
    }

    /// <summary>
    /// Gets or sets the license text.
    /// </summary>
    public string LicenseText
    {
        get { return licenseText; }
        set { licenseText = value; }
    }

    /// <summary>
    /// Sets the id of the restriction.
    /// </summary>
    public string RestrictionId
    {
        set { restrictionId = value; }
    }

    /// <summary>
    /// Gets or sets the restriction name.
    /// </summary>
    public string RestrictionName
    {
        get { return restrictionName; }
        set { restrictionName = value; }
    }

    /// <summary>
    /// Gets or sets the inner exception.
    /// </summary>
    public Exception InnerException
    {
        get { return innerException; }
        set { innerException = value; }
    }

    /// <summary>
    /// Creates a fault from the validation result of a restriction.
    /// </summary>
    /// <param name="restriction">The restriction.</param>
    /// <param name="result">The validation result.</param>
    /// <returns>The matching fault.</returns>
    public static LicenseFault FromValidationResult(Restriction restriction, ValidationResult result)
    {
        // Valid is the shared instance, so no restriction id or name is ever written onto it.
        if (result == ValidationResult.Valid)
            return LicenseErrors.Valid;

        LicenseFault fault;
        switch (result)
        {
            // Restriction results get their own codes (5, 11, 7), separate from the license-level
            // codes 4 and 9. GetStatus then reports the restriction statuses instead of the
            // license ones.
            case ValidationResult.BadFormat:
                fault = new LicenseFault(5);
                break;
            case ValidationResult.Expired:
                fault = new LicenseFault(11);
                break;
            case ValidationResult.Invalid:
                fault = new LicenseFault(7);
                break;
            default:
                // Inside ValidationReporter.Validate this exception is caught and becomes a code 0
                // fault, which reports InternalError.
                throw new ArgumentException("Unsupported validation result.");
        }
        fault.RestrictionId = restriction.Id;
        fault.RestrictionName = restriction.Name;
        return fault;
    }

    /// <summary>
    /// Creates a fault from an exception.
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <returns>The matching fault.</returns>
    public static LicenseFault FromException(Exception exception)
    {
        // GetStatus has no case for code 0, so the exception is reported as InternalError, with
        // the exception kept as the inner exception.
        return new LicenseFault(0) { InnerException = exception };
    }

    /// <summary>
    /// Converts the fault to a license validation result.
    /// </summary>
    /// <returns>The license validation result.</returns>
    public LicenseValidationResult ToValidationResult()
    {
        string text = LicenseText;
        if (text == null)
            text = string.Empty;

        // The result carries the restriction name, not its id.
        return new LicenseValidationResult(text, ToException(null)) { Restriction = RestrictionName };
    }

    /// <summary>
    /// Whether the fault stands for a valid license.
    /// </summary>
    internal bool IsValid()
    {
        // Only code 1 is valid. Code 0, built from an exception, counts as a failure.
        return code == 1;
    }

    /// <summary>
    /// Converts the fault to a license exception.
    /// </summary>
    /// <param name="exception">The inner exception.</param>
    /// <returns>The license exception.</returns>
    public Exception ToException(Exception exception = null)
    {
        // Precedence is the argument first, then the stored InnerException, then the restriction
        // name. On the last path the exception is always null.
        if (exception != null)
            return new BabelLicenseException(GetStatus(), exception);

        if (InnerException != null)
            return new BabelLicenseException(GetStatus(), InnerException);

        return new BabelLicenseException(GetStatus(), restrictionName, exception);
    }

    /// <summary>
    /// Gets the license status the fault code stands for.
    /// </summary>
    private LicenseStatus GetStatus()
    {
        // Codes 0 and 1 and any unknown code fall through to InternalError.
        switch (code)
        {
            case 2:
                return LicenseStatus.AssemblyNotLicensed;
            case 3:
                return LicenseStatus.AssemblyNotSigned;
            case 4:
                return LicenseStatus.BadLicenseFormat;
            case 5:
                return LicenseStatus.BadRestrictionFormat;
            case 6:
                return LicenseStatus.ComponentNotLicensed;
            case 7:
                return LicenseStatus.InvalidRestriction;
            case 8:
                return LicenseStatus.InvalidSignature;
            case 9:
                return LicenseStatus.LicenseExpired;
            case 12:
                return LicenseStatus.NoSignature;
            case 10:
                return LicenseStatus.NoPublicKey;
            case 11:
                return LicenseStatus.RestrictionExpired;
            case 13:
                return LicenseStatus.TimeRollback;
            default:
                return LicenseStatus.InternalError;
        }
    }
}
