using System;
using Babel.Licensing;

/// <summary>
/// 授权验证故障
/// </summary>
internal sealed class LicenseFault
{
    /// <summary>
    /// 故障代码
    /// </summary>
    private int code;

    private string licenseText;

    private string restrictionId;

    private string restrictionName;

    private Exception innerException;

    /// <summary>
    /// 初始化授权验证故障的新实例。
    /// </summary>
    /// <param name="code">故障代码</param>
    public LicenseFault(int code)
    {
        this.code = code;
    }

    /// <summary>
    /// 获取或设置证书文本。
    /// </summary>
    public string LicenseText
    {
        get { return licenseText; }
        set { licenseText = value; }
    }

    /// <summary>
    /// 设置限制项的 Id。
    /// </summary>
    public string RestrictionId
    {
        set { restrictionId = value; }
    }

    /// <summary>
    /// 获取或设置限制项名。
    /// </summary>
    public string RestrictionName
    {
        get { return restrictionName; }
        set { restrictionName = value; }
    }

    /// <summary>
    /// 获取或设置内部异常。
    /// </summary>
    public Exception InnerException
    {
        get { return innerException; }
        set { innerException = value; }
    }

    /// <summary>
    /// 由限制项的验证结果创建故障。
    /// </summary>
    /// <param name="restriction">限制项</param>
    /// <param name="result">验证结果</param>
    /// <returns>对应的故障</returns>
    public static LicenseFault FromValidationResult(Restriction restriction, ValidationResult result)
    {
        if (result == ValidationResult.Valid)
            return LicenseErrors.Valid;

        LicenseFault fault;
        switch (result)
        {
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
                throw new ArgumentException("Unsupported validation result.");
        }
        fault.RestrictionId = restriction.Id;
        fault.RestrictionName = restriction.Name;
        return fault;
    }

    /// <summary>
    /// 由异常创建故障。
    /// </summary>
    /// <param name="exception">异常</param>
    /// <returns>对应的故障</returns>
    public static LicenseFault FromException(Exception exception)
    {
        return new LicenseFault(0) { InnerException = exception };
    }

    /// <summary>
    /// 转换为证书验证结果。
    /// </summary>
    /// <returns>证书验证结果</returns>
    public LicenseValidationResult ToValidationResult()
    {
        string text = LicenseText;
        if (text == null)
            text = string.Empty;

        return new LicenseValidationResult(text, ToException(null)) { Restriction = RestrictionName };
    }

    /// <summary>
    /// 是否为有效状态。
    /// </summary>
    internal bool IsValid()
    {
        return code == 1;
    }

    /// <summary>
    /// 转换为授权异常。
    /// </summary>
    /// <param name="exception">内部异常</param>
    /// <returns>授权异常</returns>
    public Exception ToException(Exception exception = null)
    {
        if (exception != null)
            return new BabelLicenseException(GetStatus(), exception);

        if (InnerException != null)
            return new BabelLicenseException(GetStatus(), InnerException);

        return new BabelLicenseException(GetStatus(), restrictionName, exception);
    }

    /// <summary>
    /// 获取故障代码对应的授权状态。
    /// </summary>
    private LicenseStatus GetStatus()
    {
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
