/*
 * Base type for license restrictions, each carrying a Name, an optional Id and an optional
 * ExpireDate. The default Validate checks only the expiry: it builds a key from the application
 * name, Name and Id, opens a TrialStateStore for that key and compares ExpireDate with the store's
 * last run time. It can also fail early on a detected clock rollback. If the store throws
 * IOException, it compares against the current clock instead.
 */
using System;

namespace Babel.Licensing
{
    /// <summary>
    /// 证书限制项
    /// </summary>
    public abstract class Restriction
    {
        /// <summary>
        /// 初始化证书限制项的新实例。
        /// </summary>
        protected Restriction()
        {
        }

        /// <summary>
        /// 证书限制项名。
        /// </summary>
        /// <remarks><para>对应证书文件中限制元素的名称。</para></remarks>
        public abstract string Name { get; }

        /// <summary>
        /// 获取证书限制项的 Id。
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 获取或设置证书项限制的到期时间。
        /// </summary>
        public DateTime? ExpireDate { get; set; }

        /// <summary>
        /// 验证证书限制项的有效性。验证时同时进行时间回滚检查。
        /// </summary>
        /// <param name="context">证书上下文对象</param>
        /// <param name="type">目标类型</param>
        /// <param name="instance">目标对象</param>
        /// <returns>限制的验证结果</returns>
        public virtual ValidationResult Validate(ILicenseContext context, Type type, object instance)
        {
            // Without an expiry date the base check always returns Valid; subclasses override
            // Validate to add their own checks.
            if (this.ExpireDate != null)
            {
                // The service may be absent; the key then starts with an empty application name.
                IEnvironmentInformation service = (IEnvironmentInformation)context.GetService(typeof(IEnvironmentInformation));
                string applicationName;
                if (service != null)
                {
                    applicationName = service.ApplicationName;
                }
                else
                {
                    applicationName = string.Empty;
                }
                // Concatenation treats null parts as empty, so app "App", Name "Trial", Id null
                // gives "AppTrial", the same key as any restriction of that name without an Id.
                string id = applicationName + this.Name + this.Id;
                if (id == null)
                {
                    id = string.Empty;
                }
                try
                {
                    TrialStateStore trialStateStore = new TrialStateStore(id);
                    // The rollback check runs only when Settings exist and ask for it.
                    if (context.Settings != null && context.Settings.CheckSystemTimeRoollback)
                    {
                        IEnvironmentInformation environmentInformation = (IEnvironmentInformation)context.GetService(typeof(IEnvironmentInformation));
                        if (environmentInformation != null && environmentInformation.IsSystemClockRollback)
                        {
                            return ValidationResult.Expired;
                        }
                    }
                    // Comparing with the recorded last run time means that setting the clock back
                    // does not push the expiry later; an expiry equal to that time still counts as
                    // valid.
                    DateTime time = trialStateStore.LastRunTime;
                    if (this.ExpireDate.Value < time)
                    {
                        return ValidationResult.Expired;
                    }
                }
                catch (System.IO.IOException)
                {
                    // Only IOException falls back to the current clock; other exceptions from the
                    // store propagate to the caller.
                    if (this.ExpireDate.Value < DateTime.Now)
                    {
                        return ValidationResult.Expired;
                    }
                }
            }
            return ValidationResult.Valid;
        }
    }
}
