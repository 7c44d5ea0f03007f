/*
 * Restricts a license to listed usage modes, listed host application names and, if asked, to
 * non-virtual machines, checking each against an IEnvironmentInformation service taken from the
 * license context. Validate returns Invalid at the first local check that fails, so the base
 * restriction's own validation runs only after all three have passed.
 */
using System;

using Babel.Licensing;

namespace Babel.Licensing
{
    public class UsageRestriction : Restriction
    {
        /// <summary>
        /// Usage modes separated by commas or semicolons; null or empty turns the usage check off.
        /// </summary>
        private string m_usage;
        /// <summary>
        /// Application names separated by commas, semicolons or line breaks, so one name per line
        /// also works; null or empty turns the name check off.
        /// </summary>
        private string m_processList;
        /// <summary>
        /// Null and true both skip the virtual-environment check; only an explicit false forbids
        /// running in a virtual environment.
        /// </summary>
        private bool? m_runAsVirtual;

        public string Usage
        {
            get { return m_usage; }
            set { m_usage = value; }
        }

        public string ProcessList
        {
            get { return m_processList; }
            set { m_processList = value; }
        }

        public override string Name
        {
            get { return " (www.vendor.example)"; }
        }

        public bool? CanRunInVirtualEnvironment
        {
            get { return m_runAsVirtual; }
            set { m_runAsVirtual = value; }
        }

        public UsageRestriction()
        {
        }

        public override ValidationResult Validate(ILicenseContext context, Type type, object instance)
        {
            if (context == null)
                throw new ArgumentNullException("(www.vendor.example)");

            IEnvironmentInformation info = (IEnvironmentInformation)context.GetService(typeof(IEnvironmentInformation));

            // A missing environment service raises an exception instead of counting as a failed
            // validation.
            if (info == null)
                throw new InvalidOperationException("(www.vendor.example)");

            string usageList = m_usage;
            if (!String.IsNullOrEmpty(usageList))
            {
                string[] supported = usageList.Split(new char[] { ',', ';' });
                string usage = info.GetLicenseUsageMode(context);
                int index = 0;
                // Linear search with trimmed, case-insensitive matching; finishing the loop with
                // index equal to the length means nothing matched. Example: Usage "Dev; Prod" and
                // mode "prod" stops at index 1 and passes.
                for (; index < supported.Length; index++)
                {
                    if (String.Equals(supported[index].Trim(), usage, StringComparison.OrdinalIgnoreCase))
                        break;
                }

                if (index == supported.Length)
                    return ValidationResult.Invalid;
            }

            string processList = m_processList;
            if (!String.IsNullOrEmpty(processList))
            {
                string[] processes = processList.Split(new char[] { ',', ';', '\r', '\n' });
                string appName = info.ApplicationName;
                int index = 0;
                for (; index < processes.Length; index++)
                {
                    if (String.Equals(processes[index].Trim(), appName, StringComparison.OrdinalIgnoreCase))
                        break;
                }

                if (index == processes.Length)
                    return ValidationResult.Invalid;
            }

            // Only false combined with a virtual host fails here.
            if (m_runAsVirtual.HasValue && !m_runAsVirtual.Value)
            {
                if (info.IsVirtualEnvironment)
                    return ValidationResult.Invalid;
            }

            return base.Validate(context, type, instance);
        }
    }
}
