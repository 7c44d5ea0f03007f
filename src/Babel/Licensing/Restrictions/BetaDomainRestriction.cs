using System;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;

namespace Babel.Licensing
{
    /// <summary>Marks a license issued to beta testers; it holds while its expire date has not passed.</summary>
    public class BetaRestriction : Restriction
    {
        public override string Name
        {
            get { return RestrictionTypes.Beta; }
        }

        /// <summary>The kind of beta build the license is for.</summary>
        public string BuildType { get; set; }

        /// <summary>What changed in the beta release.</summary>
        public string RecentChanges { get; set; }
    }

    /// <summary>Limits a license to a network domain and, optionally, to users in a role.</summary>
    public class DomainRestriction : Restriction
    {
        public override string Name
        {
            get { return RestrictionTypes.Domain; }
        }

        /// <summary>The domain the machine or user must belong to ('*' and '?' allowed).</summary>
        public string Domain { get; set; }

        /// <summary>The role the current user must be in.</summary>
        public string Role { get; set; }

        public override ValidationResult Validate(ILicenseContext context, Type type, object instance)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            // Each check runs only when its value is not blank, and both must pass before the base
            // checks run. Values are trimmed, so stray spaces in the stored setting do not matter.
            if (!ByteUtilities.IsBlank(Domain) && !IsInDomain(Domain.Trim()))
                return ValidationResult.Invalid;

            if (!ByteUtilities.IsBlank(Role) && !IsInRole(Role.Trim()))
                return ValidationResult.Invalid;

            return base.Validate(context, type, instance);
        }

        private static bool IsInDomain(string domain)
        {
            string machineDomain = null;
            // If the lookup fails, the machine domain stays null and only the user's domain can
            // match.
            try
            {
                machineDomain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            }
            catch (Exception)
            {
            }

            // Either the user's domain or the machine's domain may satisfy the pattern.
            return Matches(domain, Environment.UserDomainName) || Matches(domain, machineDomain);
        }

        private static bool Matches(string pattern, string name)
        {
            // An empty or null name never matches, not even the pattern "*".
            if (string.IsNullOrEmpty(name))
                return false;
            if (WildcardRegex.ContainsWildcardChars(pattern))
                return new WildcardRegex(pattern.ToLowerInvariant()).IsMatch(name.ToLowerInvariant());
            return string.Equals(pattern, name, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsInRole(string role)
        {
            // The Windows principal is tried first. Any failure there, such as on another
            // platform, falls back to Thread.CurrentPrincipal.
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    if (new WindowsPrincipal(identity).IsInRole(role))
                        return true;
                }
            }
            catch (Exception)
            {
            }

            IPrincipal principal = Thread.CurrentPrincipal;
            // With no current principal the role check fails.
            return principal != null && principal.IsInRole(role);
        }
    }
}
