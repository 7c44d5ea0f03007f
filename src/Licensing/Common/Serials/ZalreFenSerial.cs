/*
 * Builds and reads six-token serial numbers through SerialGenerator helpers. CreateStandard sets
 * the fixed layout and defaults. FromSerialNumber takes the app code from the serial's first two
 * characters, builds that layout, then loads the full serial into it. The Extract methods parse
 * the primary-key and feature-level values back out.
 */
using System;

namespace Licensing.Common.Serials
{
	public static class ZalreFenSerial
	{
		/// <summary>
		/// long.Parse throws FormatException when the primary-key value is not a plain integer, and
		/// OverflowException when it is too large.
		/// </summary>
		public static long ExtractPrimaryKey(this SerialGenerator generator)
		{
			return long.Parse(generator.GetPrimaryKeyValue());
		}

		public static FeatureIntent ExtractFeatureIntent(this SerialGenerator generator)
		{
			// Enum member names are matched ignoring case; a value that names no member throws
			// ArgumentException.
			FeatureIntent intent = (FeatureIntent)Enum.Parse(typeof(FeatureIntent), generator.GetFeatureLevelValue(), true);
			return intent; 
		}

		public static SerialGenerator FromSerialNumber(string serialNumber, char majorVersion = '4')
		{
			// The layout must exist before ResetValues receives the serial, so a serial shorter
			// than two characters throws here.
			var serial = CreateStandard<SerialGenerator>(serialNumber.Substring(0, 2), majorVersion);
			serial.ResetValues(serialNumber);
			return serial;
		}


		public static T FromSerialNumber<T>(string serialNumber, char majorVersion = '4') where T : SerialGenerator, new()
		{
			var serial = CreateStandard<T>(serialNumber.Substring(0, 2), majorVersion);
			serial.ResetValues(serialNumber);
			return serial;
		}

		public static T CreateStandard<T>(string appCode, char majorVersion)  where T : SerialGenerator, new()
		{
			var serialGenerator = new T();
			serialGenerator.UseBase10 = false;
			serialGenerator.UseBytes = false;
			serialGenerator.MaxTokens = 6;
			serialGenerator.PrimaryKeyCharacter = 'l';
			serialGenerator.FeatureLevelCharacter = 'm';
			serialGenerator.AppCode = appCode;

			serialGenerator.AddToken(0, "p", SerialGenerator.TokenTypes.Character, appCode);
			serialGenerator.AddToken(1, "v", SerialGenerator.TokenTypes.Numeric, majorVersion.ToString());
			serialGenerator.AddToken(2, "m", SerialGenerator.TokenTypes.Numeric, "00");
			serialGenerator.AddToken(3, "l", SerialGenerator.TokenTypes.Numeric, "000000");
			// Day-of-year and two-digit year default to today, so serials created on different
			// days differ in these tokens.
			serialGenerator.AddToken(4, "c", SerialGenerator.TokenTypes.Numeric, DateTime.Today.DayOfYear.ToString());
			serialGenerator.AddToken(5, "o", SerialGenerator.TokenTypes.Numeric, DateTime.Today.ToString("yy"));
			serialGenerator.LicenseTemplate = "ppppppppxxxxxxxxxxxx-vvvvmmmmmmmmxxxxxxxx-xxxxxxxxxxxxoooooooo-llllllllllllllllllll-ccccccccccccxxxxxxxx";
			return serialGenerator;
		}
	}
}
