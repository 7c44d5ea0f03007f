using System.Reflection;
using Microsoft.Win32;

namespace Babel.Licensing
{
    /// <summary>
    /// Registry helper methods for licensing.
    /// </summary>
    public class RegistryKeys
    {
        /// <summary>
        /// The value name under the assembly subkey; create, get and delete all use it.
        /// </summary>
        private static string _licenseKeyValueName = "License";
        private RegistryHive _hive;

        /// <summary>
        /// Gets or sets the root registry key (CurrentUser by default).
        /// </summary>
        /// <value>The root registry key.</value>
        public RegistryHive Root
        {
            get { return _hive; }
            set { _hive = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RegistryKeys"/> class.
        /// </summary>
        public RegistryKeys()
        {
            _hive = RegistryHive.CurrentUser;
        }

        /// <summary>
        /// Creates the license key.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="license">The license.</param>
        public void CreateLicenseKey(Assembly assembly, string license)
        {
            RegistryKey rootKey = RegistryRoot(Root);
            string subKeyString = GetAssemblySubKey(assembly);
            // CreateSubKey opens the key when it already exists, so a second call overwrites the
            // stored license.
            RegistryKey subKey = rootKey.CreateSubKey(subKeyString);
            subKey.SetValue(_licenseKeyValueName, license);
        }

        /// <summary>
        /// Gets the license key.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <returns>a license string associated with a the specified assembly, or null</returns>
        public string GetLicenseKey(Assembly assembly)
        {
            RegistryKey rootKey = RegistryRoot(Root);
            string subKeyString = GetAssemblySubKey(assembly);
            RegistryKey subKey = rootKey.OpenSubKey(subKeyString);
            if (subKey == null)
                return null;
            // A value of any non-string kind reads back as null, the same as a missing key.
            return subKey.GetValue(_licenseKeyValueName) as string;
        }

        /// <summary>
        /// Deletes the license key.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        public void DeleteLicenseKey(Assembly assembly)
        {
            RegistryKey rootKey = RegistryRoot(Root);
            string subKeyString = GetAssemblySubKey(assembly);
            // DeleteSubKey throws when no key exists for the assembly or when the key still has
            // subkeys of its own.
            rootKey.DeleteSubKey(subKeyString);
        }

        /// <summary>
        /// Gets the assembly registry subkey.
        /// </summary>
        /// <param name="assembly">The assembly to get the key for.</param>
        /// <returns>the registry sub-key for the specified assembly</returns>
        protected virtual string GetAssemblySubKey(Assembly assembly)
        {
            // The path is "Company\Product" when the assembly declares both, e.g. "Acme\Tool"; an
            // empty company is skipped, and the assembly name is used only when neither attribute
            // adds anything.
            string key = string.Empty;
            AssemblyName assemblyName = assembly.GetName();

            object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
            if (attributes != null && attributes.Length != 0)
            {
                AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)attributes[0];
                if (company != null && !string.IsNullOrEmpty(company.Company))
                    key += @"\" + company.Company;
            }

            attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (attributes != null && attributes.Length != 0)
            {
                AssemblyProductAttribute product = (AssemblyProductAttribute)attributes[0];
                if (product != null)
                    key += @"\" + product.Product;
            }

            // didn't find company or product name
            // so use the assembly name
            if (key.Length == 0)
            {
                key = @"\" + assemblyName.Name;
            }

            // Each part is added with a leading backslash, so the first one is trimmed to keep the
            // path relative to the hive.
            return key.TrimStart('\\');
        }

        private static RegistryKey RegistryRoot(RegistryHive hive)
        {
            switch (hive)
            {
                case RegistryHive.ClassesRoot:
                    return Registry.ClassesRoot;

                case RegistryHive.CurrentUser:
                    return Registry.CurrentUser;

                case RegistryHive.LocalMachine:
                    return Registry.LocalMachine;

                case RegistryHive.Users:
                    return Registry.Users;

                case RegistryHive.PerformanceData:
                    return Registry.PerformanceData;

                // CurrentConfig and any other hive not listed fall back to CurrentUser, the same
                // as the default Root.
                default:
                    return Registry.CurrentUser;
            }
        }
    }
}
