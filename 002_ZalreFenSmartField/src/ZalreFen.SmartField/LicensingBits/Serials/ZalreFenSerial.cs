#region

using System;

#endregion

namespace Licensing.Common.Serials
{
    public static class ZalreFenSerial
    {
        public static long ExtractPrimaryKey(this SerialGenerator generator)
        {
            return long.Parse(generator.GetPrimaryKeyValue());
        }

        public static FeatureIntent ExtractFeatureIntent(this SerialGenerator generator)
        {
            return (FeatureIntent)Enum.Parse(typeof(FeatureIntent), generator.GetFeatureLevelValue(), true);
        }

        public static SerialGenerator FromSerialNumber(string serialNumber, char majorVersion = '4')
        {
            var newSerialGenerator = CreateStandard<SerialGenerator>(serialNumber.Substring(0, 2), 
                majorVersion);

            newSerialGenerator.ResetValues(serialNumber);

            return newSerialGenerator;
        }

        public static T FromSerialNumber<T>(string serialNumber, char majorVersion = '4') where T : SerialGenerator, new()
        {
            var newSerialGenerator = CreateStandard<T>(serialNumber.Substring(0, 2),
                majorVersion);

            newSerialGenerator.ResetValues(serialNumber);

            return newSerialGenerator;
        }

        public static T CreateStandard<T>(string appCode, char majorVersion) where T : SerialGenerator, new()
        {
            var generator = new T
            {
                PrimaryKeyCharacter = 'l',
                UseBase10 = false,
                UseBytes = false,
                MaxTokens = 6,
                FeatureLevelCharacter = 'm',
                AppCode = appCode
            };

            var serialGenerator = generator;

            var newLicenseTemplate = @"ppppppppxxxxxxxxxxxx-vvvvmmmmmmmmxxxxxxxx-xxxxxxxxxxxxoooooooo-llllllllllllllllllll-ccccccccccccxxxxxxxx";

            //'x' - Random
            //'o' - Expirydate
            //'l' - Primary key (LongId)
            //'c' - Currentdate
            //'v' - Versionnumber
            //'m' - Features

            generator.AddToken(0, "p", SerialGenerator.TokenTypes.Character, appCode); // Application ID
            generator.AddToken(1, "v", SerialGenerator.TokenTypes.Numeric, majorVersion.ToString()); // The Version of the Software
            generator.AddToken(2, "m", SerialGenerator.TokenTypes.Numeric, "00"); // The Feature Level of the application
            generator.AddToken(3, "l", SerialGenerator.TokenTypes.Numeric, "000000"); // Primary Key
            generator.AddToken(5, "o", SerialGenerator.TokenTypes.Numeric, DateTime.Today.ToString("yy")); // Expire Date
            generator.AddToken(4, "c", SerialGenerator.TokenTypes.Numeric, DateTime.Today.DayOfYear.ToString()); // Serial Generation Date
            serialGenerator.LicenseTemplate = newLicenseTemplate;

            return serialGenerator;
        }
    }
}
