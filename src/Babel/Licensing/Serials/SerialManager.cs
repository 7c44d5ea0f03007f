/*
 * Checks serial strings with only a public key: it loads the serial, takes the first license,
 * verifies the signature when there is one, then checks the expiry date and each restriction in
 * order. The private Validate returns a LicenseFault for both public entry points; IsValid turns
 * it into a bool and maps any exception to false, while the public Validate throws on failure and
 * otherwise returns the license. A signed serial needs a key, and an unsigned serial is refused
 * while a key is set.
 */
using System;
using System.Collections.Generic;

namespace Babel.Licensing
{
    public sealed class SerialManager
    {
        private string m_key;

        public string PublicKey
        {
            get { return m_key; }
            set { m_key = value; }
        }

        public SerialManager()
        {
        }

        public bool IsValid(string serial)
        {
            if (serial == null)
                throw new ArgumentNullException("serial");

            // An empty string returns false without being loaded.
            if (serial.Length > 0)
            {
                try
                {
                    LicenseLoader reader = new LicenseLoader(new CustomFactoryBase());
                    reader.Load(serial);
                    // Only the first loaded license is checked; a serial that yields none is
                    // false.
                    if (reader.LicenseList.Count > 0)
                        return Validate(reader, reader.LicenseList[0], null, null).IsValid();
                }
                catch (Exception)
                {
                }
            }

            return false;
        }

        public StringLicense Validate(string serial, Type type = null, object instance = null)
        {
            if (serial == null)
                throw new ArgumentNullException("serial");

            LicenseLoader reader = new LicenseLoader(new CustomFactoryBase());
            reader.Load(serial);

            IList<ILicense> licenses = reader.LicenseList;
            // No license in the serial is reported as a bad format, not as a failed validation.
            if (licenses.Count == 0)
                throw LicenseErrors.BadLicenseFormat.ToException(null);

            // The cast assumes the loader produced a StringLicense; any other ILicense type throws
            // InvalidCastException.
            StringLicense license = (StringLicense)licenses[0];

            LicenseErrors.ThrowIfInvalid(Validate(reader, license, type, instance));
            return license;
        }

        private LicenseFault Validate(LicenseLoader reader, ILicense license, Type type = null, object instance = null)
        {
            if (reader.HasSignature)
            {
                if (string.IsNullOrEmpty(m_key))
                    return LicenseErrors.NoPublicKey;

                LicenseRegistryReader verifier = new LicenseRegistryReader();
                try
                {
                    // A mismatch and an exception thrown during verification give the same
                    // InvalidSignature result.
                    if (!verifier.VerifySignature(m_key, reader.LicenseData, reader.SignatureBytes))
                        return LicenseErrors.InvalidSignature;
                }
                catch (Exception)
                {
                    return LicenseErrors.InvalidSignature;
                }
            }
            else if (!string.IsNullOrEmpty(m_key))
            {
                // An unsigned serial gets through this stage only when no public key is set.
                return LicenseErrors.InvalidSignature;
            }

            if (license.ExpireDate.HasValue)
            {
                DateTime currentDate = DateTime.UtcNow;
                // Only UTC calendar dates are compared, so a license stays valid through its whole
                // expiry day and fails from the next UTC day.
                if (currentDate.Date > license.ExpireDate.Value.ToUniversalTime().Date)
                    return LicenseErrors.LicenseExpired;
            }

            if (license.Restrictions.Count > 0)
            {
                ILicenseContext context = LicenseServices.Current.LicenseContext;
                foreach (Restriction restriction in license.Restrictions)
                {
                    // A restriction with no Id takes the license Id before validation, which
                    // changes the loaded restriction object.
                    if (string.IsNullOrEmpty(restriction.Id))
                        restriction.Id = license.Id;

                    ValidationResult result = restriction.Validate(context, type, instance);
                    LicenseFault fault = LicenseFault.FromValidationResult(restriction, result);
                    // The first restriction that fails ends the loop, and its fault is returned.
                    if (!fault.IsValid())
                        return fault;
                }
            }

            return LicenseErrors.Valid;
        }
    }
}
