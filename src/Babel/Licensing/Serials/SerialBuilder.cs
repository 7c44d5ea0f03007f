/*
 * Holds license fields and key material, and from them builds a signed serial string, checks a
 * serial against the same keys, or makes a new key pair. GenerateSerial copies the properties into
 * a StringLicense, adds trial, domain and hardware restrictions only for the values that are set,
 * signs through an ECDsaSignature made from PublicKey and PrivateKey, and formats the result as
 * SerialFormat selects. IsValid uses the keys held when it is called, and CreateKeyPair replaces
 * both of them.
 */
using System;

namespace Babel.Licensing
{
    public sealed class SerialBuilder
    {
        private string m_privateKey;
        private string m_publicKey;
        private int m_id;
        private DateTime? m_expireDate;
        private int? m_expireDays;
        private int? m_runInstances;
        private string m_domainName;
        private string m_hardwareKey;
        private string m_licenseInfo;
        /// <summary>
        /// GenerateSerial checks this only for Base32; every other value gives the second output
        /// format.
        /// </summary>
        private StringFormat m_format;

        public StringFormat SerialFormat
        {
            get { return m_format; }
            set { m_format = value; }
        }

        public string PrivateKey
        {
            get { return m_privateKey; }
            set { m_privateKey = value; }
        }

        public string PublicKey
        {
            get { return m_publicKey; }
            set { m_publicKey = value; }
        }

        public int LicenseId
        {
            get { return m_id; }
            set { m_id = value; }
        }

        public string LicenseInfo
        {
            get { return m_licenseInfo; }
            set { m_licenseInfo = value; }
        }

        /// <summary>
        /// The setter keeps only the date part, so a value with a time of day is stored as midnight
        /// of that day; null clears it.
        /// </summary>
        public DateTime? ExpireDate
        {
            get { return m_expireDate; }
            set
            {
                if (value.HasValue)
                {
                    m_expireDate = new DateTime?(value.Value.Date);
                    return;
                }

                m_expireDate = null;
            }
        }

        public int? ExpireDays
        {
            get { return m_expireDays; }
            set { m_expireDays = value; }
        }

        public int? RunInstances
        {
            get { return m_runInstances; }
            set { m_runInstances = value; }
        }

        public string DomainName
        {
            get { return m_domainName; }
            set { m_domainName = value; }
        }

        public string HardwareKey
        {
            get { return m_hardwareKey; }
            set { m_hardwareKey = value; }
        }

        public SerialBuilder()
        {
        }

        /// <summary>
        /// Zero or a negative tokenLength, the default, leaves the key as one string; a positive
        /// value hands it to KeyHelpers.ToReadableKey with that length.
        /// </summary>
        public string GenerateSerial(int tokenLength = -1)
        {
            StringLicenseBuilder builder = new StringLicenseBuilder(ECDsaSignature.FromKeys(PublicKey, PrivateKey));

            StringLicense license = new StringLicense();
            // The id is stored as the decimal text of LicenseId, so 42 becomes "42".
            license.Id = LicenseId.ToString();
            license.Type = LicenseInfo;
            if (ExpireDate.HasValue)
                license.ExpireDate = new DateTime?(ExpireDate.Value);

            // The trial restriction is filled first and added only if ExpireDays or RunInstances
            // has a value, so a serial without trial limits carries no empty trial entry.
            TrialRestriction trialRestriction = new TrialRestriction();
            if (ExpireDays.HasValue)
                trialRestriction.ExpireDays = new int?(ExpireDays.Value);

            if (RunInstances.HasValue)
                trialRestriction.RunInstances = new int?(RunInstances.Value);

            if (trialRestriction.ExpireDays.HasValue || trialRestriction.RunInstances.HasValue)
                license.Restrictions.Add(trialRestriction);

            // Null or empty domain and hardware values add no restriction.
            if (!string.IsNullOrEmpty(DomainName))
            {
                DomainRestriction domainRestriction = new DomainRestriction();
                domainRestriction.Domain = DomainName;
                license.Restrictions.Add(domainRestriction);
            }

            if (!string.IsNullOrEmpty(HardwareKey))
            {
                HardwareRestriction hardwareRestriction = new HardwareRestriction();
                hardwareRestriction.HardwareKey = HardwareKey;
                license.Restrictions.Add(hardwareRestriction);
            }

            // The license is added before Sign, and the string is produced only after signing.
            builder.AddOrUpdate(license);
            builder.Sign();

            // Base32 picks the first format string passed to ToString; any other SerialFormat
            // picks the second.
            string formattedKey = builder.ToString((SerialFormat == StringFormat.Base32) ? "\u0067\u0065\u006E\u0065\u0072\u0061\u006C" : "\u0073\u0069\u006D\u0070\u006C\u0065c");

            if (tokenLength > 0)
                formattedKey = KeyHelpers.ToReadableKey(formattedKey, tokenLength);

            return formattedKey;
        }

        public bool IsValid(string serial)
        {
            if (serial == null)
                throw new ArgumentNullException("serial");

            // Parsing and validation use the keys set when IsValid is called, so a serial made
            // with an earlier key pair is checked against the current one.
            StringLicenseBuilder builder = new StringLicenseBuilder(ECDsaSignature.FromKeys(PublicKey, PrivateKey));
            builder.Parse(serial);
            return builder.Validate();
        }

        /// <summary>
        /// Replaces both PublicKey and PrivateKey with a new pair of the given size, 112-bit by
        /// default.
        /// </summary>
        public void CreateKeyPair(ECDsaKeySize keySize = ECDsaKeySize.KeySize112bit)
        {
            ECDsaSignature signature = new ECDsaSignature(keySize);
            signature.CreateKeyPair();
            PublicKey = signature.PublicKey;
            PrivateKey = signature.PrivateKey;
        }
    }
}
