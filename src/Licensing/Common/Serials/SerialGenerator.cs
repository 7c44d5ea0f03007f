using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Math;

namespace Licensing.Common.Serials
{
	/// <summary>
	/// Makes and reads serials laid out by <see cref="LicenseTemplate"/>: each letter stands for one bit
	/// (one byte with <see cref="UseBytes"/>) of the token with that letter, 'x' for a random bit and '-'
	/// separates groups. Each group is written as one number, in hexadecimal (decimal with <see cref="UseBase10"/>).
	/// </summary>
	public class SerialGenerator
	{
		public enum TokenTypes
		{
			/// <summary>Hexadecimal digits, four bits each.</summary>
			Character,
			/// <summary>A decimal number, written in binary.</summary>
			Numeric
		}

		private sealed class Token
		{
			public char Letter;
			public TokenTypes Type;
			public string Value;
		}

		private const char RandomLetter = 'x';
		private const char GroupSeparator = '-';
		private const string Digits = "0123456789ABCDEF";

		/// <summary>The version token: with the Character tokens (the app code) it is what a serial must match.</summary>
		private const char VersionLetter = 'v';

		private Token[] tokens = new Token[0];

		public bool UseBase10 { get; set; }

		public bool UseBytes { get; set; }

		public int MaxTokens
		{
			get { return tokens.Length; }
			set
			{
				if (value < 0)
					throw new ArgumentOutOfRangeException("value");
				// Tokens below the new length are kept and those beyond it are dropped.
				Array.Resize(ref tokens, value);
			}
		}

		public char PrimaryKeyCharacter { get; set; }

		public char FeatureLevelCharacter { get; set; }

		/// <summary>The two characters every serial of this application begins with.</summary>
		public string AppCode { get; set; }

		public string LicenseTemplate { get; set; }

		public void AddToken(int index, string letter, TokenTypes type, string value)
		{
			if (index < 0 || index >= tokens.Length)
				throw new ArgumentOutOfRangeException("index");
			if (letter == null || letter.Length != 1 || letter[0] == RandomLetter || letter[0] == GroupSeparator)
				throw new ArgumentException("A token letter is one character other than 'x' and '-'.", "letter");
			// Each letter may have only one token. Replacing the token at index with the same
			// letter is allowed.
			if (tokens.Any(t => t != null && t.Letter == letter[0] && !ReferenceEquals(t, tokens[index])))
				throw new ArgumentException(string.Format("The letter '{0}' already has a token.", letter), "letter");
			// Called only to reject a malformed value early; the result is not used.
			ToNumber(type, value);
			tokens[index] = new Token { Letter = letter[0], Type = type, Value = value };
		}

		public string GetPrimaryKeyValue()
		{
			return FindToken(PrimaryKeyCharacter).Value;
		}

		public string GetFeatureLevelValue()
		{
			return FindToken(FeatureLevelCharacter).Value;
		}

		/// <summary>Makes a new serial from the template and the tokens' values.</summary>
		public string GetLicenseKey()
		{
			// A value is padded to the bits its letter has across the whole template. For example,
			// a letter used six times gets 6 bits (48 with UseBytes), and "2A" becomes 101010.
			var letterBits = Tokens().ToDictionary(t => t.Letter, t => ToBits(t, BitCount(t.Letter)));
			// Occurrences of a letter are filled left to right through the groups, so a value's
			// bits follow template order.
			var taken = Tokens().ToDictionary(t => t.Letter, t => 0);
			int unit = UseBytes ? 8 : 1;
			var groups = new List<string>();
			using (var random = RandomNumberGenerator.Create())
			{
				foreach (string group in TemplateGroups())
				{
					var bits = new StringBuilder();
					foreach (char letter in group)
					{
						if (letter == RandomLetter)
						{
							var bytes = new byte[unit];
							random.GetBytes(bytes);
							// Only the low bit of each random byte is kept, giving one random bit
							// per unit.
							bits.Append(bytes.Select(b => (b & 1) == 1 ? '1' : '0').ToArray());
						}
						else
						{
							bits.Append(letterBits[letter], taken[letter], unit);
							taken[letter] += unit;
						}
					}
					// Padding to the width of the group's largest value keeps leading zeros, so
					// every serial has the same group lengths. For example, 5 bits in hex give
					// width 2, and value 3 is written "03".
					groups.Add(new BigInteger(bits.ToString(), 2).ToString(Radix).ToUpperInvariant().PadLeft(GroupWidth(bits.Length), '0'));
				}
			}
			return string.Join(GroupSeparator.ToString(), groups);
		}

		/// <summary>Reads the values a serial carries (all tokens but the app code and the version) into the tokens.</summary>
		public void ResetValues(string serial)
		{
			var bits = ReadBits(serial);
			if (bits == null)
				throw new FormatException("The serial does not follow the license template.");
			foreach (Token token in Tokens().Where(t => !IsFixed(t)))
			{
				var number = new BigInteger(bits[token.Letter], 2);
				// A Character value is read back as hex with one digit per four bits, rounded up,
				// so 6 bits give 2 digits.
				token.Value = token.Type == TokenTypes.Numeric ? number.ToString() : number.ToString(16).ToUpperInvariant().PadLeft((bits[token.Letter].Length + 3) / 4, '0');
			}
		}

		/// <summary>Tells whether a serial follows the template and carries this generator's app code and version.</summary>
		public bool IsProperLicenseKey(string serial)
		{
			// The app code is matched case-insensitively as a prefix of the trimmed serial. An
			// empty app code skips this check.
			if (serial == null || (!string.IsNullOrEmpty(AppCode) && !serial.Trim().StartsWith(AppCode, StringComparison.OrdinalIgnoreCase)))
				return false;
			var bits = ReadBits(serial);
			// Only fixed tokens must match; the primary key, the feature level and other numeric
			// tokens may hold any value.
			return bits != null && Tokens().Where(IsFixed).All(t => bits[t.Letter] == ToBits(t, BitCount(t.Letter)));
		}

		private bool IsFixed(Token token)
		{
			// Fixed means a Character token or the version token, unless it is the primary key or
			// feature level letter.
			return token.Letter != PrimaryKeyCharacter && token.Letter != FeatureLevelCharacter
				&& (token.Type == TokenTypes.Character || token.Letter == VersionLetter);
		}

		/// <summary>The bits of each token's letter in a serial, or null when the serial does not follow the template.</summary>
		private Dictionary<char, string> ReadBits(string serial)
		{
			var letterBits = Tokens().ToDictionary(t => t.Letter, t => new StringBuilder());
			string[] groups = TemplateGroups();
			string[] parts = serial.Trim().ToUpperInvariant().Split(GroupSeparator);
			if (parts.Length != groups.Length)
				return null;
			int unit = UseBytes ? 8 : 1;
			for (int i = 0; i < groups.Length; i++)
			{
				int bitCount = groups[i].Length * unit;
				// Each part must have exactly the group's width and only digits of the radix.
				// Lower case passes because the serial was upper-cased.
				if (parts[i].Length != GroupWidth(bitCount) || parts[i].Any(c => Digits.IndexOf(c) < 0 || Digits.IndexOf(c) >= Radix))
					return null;
				var number = new BigInteger(parts[i], Radix);
				// Width alone allows too large a value. For example, a 5-bit hex group of width 2
				// would accept "FF" = 255, which needs 8 bits.
				if (number.BitLength > bitCount)
					return null;
				string bits = number.ToString(2).PadLeft(bitCount, '0');
				for (int j = 0; j < groups[i].Length; j++)
				{
					// Random positions are read but their bits are discarded.
					if (groups[i][j] != RandomLetter)
						letterBits[groups[i][j]].Append(bits, j * unit, unit);
				}
			}
			return letterBits.ToDictionary(p => p.Key, p => p.Value.ToString());
		}

		private string ToBits(Token token, int bitCount)
		{
			BigInteger number = ToNumber(token.Type, token.Value);
			if (number.BitLength > bitCount)
				throw new InvalidOperationException(string.Format("The value '{0}' of token '{1}' does not fit in its {2} bits.", token.Value, token.Letter, bitCount));
			return number.ToString(2).PadLeft(bitCount, '0');
		}

		private static BigInteger ToNumber(TokenTypes type, string value)
		{
			int radix = type == TokenTypes.Numeric ? 10 : 16;
			if (string.IsNullOrEmpty(value) || value.ToUpperInvariant().Any(c => Digits.IndexOf(c) < 0 || Digits.IndexOf(c) >= radix))
				throw new ArgumentException(string.Format("'{0}' is not a {1} value.", value, type), "value");
			return new BigInteger(value, radix);
		}

		private IEnumerable<Token> Tokens()
		{
			return tokens.Where(t => t != null);
		}

		private Token FindToken(char letter)
		{
			Token token = Tokens().FirstOrDefault(t => t.Letter == letter);
			if (token == null)
				throw new InvalidOperationException(string.Format("No token has the letter '{0}'.", letter));
			return token;
		}

		private string[] TemplateGroups()
		{
			if (string.IsNullOrEmpty(LicenseTemplate))
				throw new InvalidOperationException("The license template is not set.");
			string[] groups = LicenseTemplate.Split(GroupSeparator);
			char missing = groups.SelectMany(g => g).FirstOrDefault(c => c != RandomLetter && Tokens().All(t => t.Letter != c));
			if (groups.Any(g => g.Length == 0) || missing != '\0')
				throw new InvalidOperationException(string.Format("The license template has an empty group or a letter without a token ('{0}').", missing));
			return groups;
		}

		private int BitCount(char letter)
		{
			// Counts the letter across all groups, in units of 8 bits with UseBytes.
			return LicenseTemplate.Count(c => c == letter) * (UseBytes ? 8 : 1);
		}

		private int Radix
		{
			get { return UseBase10 ? 10 : 16; }
		}

		/// <summary>How many digits a group of this many bits is written with.</summary>
		private int GroupWidth(int bitCount)
		{
			// The width is the digit count of 2^bits − 1. For example, 8 bits are "FF" (2 digits)
			// in hex and "255" (3 digits) in decimal.
			return BigInteger.One.ShiftLeft(bitCount).Subtract(BigInteger.One).ToString(Radix).Length;
		}
	}
}
