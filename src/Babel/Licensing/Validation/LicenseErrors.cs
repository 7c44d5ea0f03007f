/// <summary>
/// The predefined license faults.
/// </summary>
internal sealed class LicenseErrors
{
    /// <summary>
    /// Failing faults returned by ValidateReporter.Validate are always new instances, so setting
    /// LicenseText never changes these shared statics. Only Valid is ever returned shared.
    /// </summary>
    public static LicenseFault Valid = new LicenseFault(1);

    public static LicenseFault AssemblyNotLicensed = new LicenseFault(2);

    public static LicenseFault AssemblyNotSigned = new LicenseFault(3);

    public static LicenseFault BadLicenseFormat = new LicenseFault(4);

    public static LicenseFault ComponentNotLicensed = new LicenseFault(6);

    public static LicenseFault InvalidSignature = new LicenseFault(8);

    public static LicenseFault LicenseExpired = new LicenseFault(9);

    public static LicenseFault NoPublicKey = new LicenseFault(10);

    public static LicenseFault NoSignature = new LicenseFault(12);

    public static LicenseFault TimeRollback = new LicenseFault(13);

    /// <summary>
    /// Throws the matching license exception when the fault is not valid.
    /// </summary>
    /// <param name="fault">The license fault.</param>
    public static void ThrowIfInvalid(LicenseFault fault)
    {
        // Passing null makes ToException use the fault's own InnerException or its restriction
        // name.
        if (!fault.IsValid())
            throw fault.ToException(null);
    }
}
