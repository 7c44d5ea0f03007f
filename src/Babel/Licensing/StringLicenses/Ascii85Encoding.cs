using System;
using System.Text;

namespace Babel.Licensing
{
	/// <summary>
	/// Ascii85: four bytes in five characters of an 85-character alphabet (letters, digits and punctuation
	/// without quotes, '-', '\', '`', '&amp;', '&lt;', '&gt;' and '~', so the text can be grouped with '-' and put in XML).
	/// A last group of n bytes is written in n + 1 characters. Separators ('-') and white space are skipped.
	/// </summary>
	public sealed class Ascii85Encoding : IEncoding
	{
		private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz!#$%()*+,./:;=?@[]^_{|}";

		/// <summary>
		/// Tells whether the text holds Ascii85 characters only (separators aside) in a count that encodes whole bytes.
		/// </summary>
		public static bool CanDecode(string encoded)
		{
			if (encoded == null)
				return false;

			int count = 0;
			foreach (char c in encoded)
			{
				if (Alphabet.IndexOf(c) >= 0)
					count++;
				else if (!Base32Encoding.IsSeparator(c))
					return false;
			}

			// A last group of n bytes (1 to 4) takes n + 1 characters, so a count leaving 1 after
			// whole groups of five never occurs. Empty text is refused.
			return count > 0 && count % 5 != 1;
		}

		public string Encode(byte[] buffer)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");

			// The capacity is five characters per four bytes, rounded up: 6 bytes give (30 + 3) /
			// 4 = 8 characters.
			var sb = new StringBuilder((buffer.Length * 5 + 3) / 4);
			var digits = new char[5];

			for (var i = 0; i < buffer.Length; i += 4)
			{
				int n = Math.Min(4, buffer.Length - i);
				EncodeGroup(buffer, i, n, digits);
				sb.Append(digits, 0, n + 1);
			}

			return sb.ToString();
		}

		public byte[] Decode(string encoded)
		{
			if (encoded == null) throw new ArgumentNullException("encoded");

			var chars = new StringBuilder(encoded.Length);
			foreach (char c in encoded)
			{
				if (Alphabet.IndexOf(c) >= 0)
					chars.Append(c);
				else if (!Base32Encoding.IsSeparator(c))
					throw new FormatException("The text holds a character that is not Ascii85: '" + c + "'.");
			}

			if (chars.Length % 5 == 1)
				throw new FormatException("The text is not a whole Ascii85 string.");

			// For example, 12 characters are two whole groups (8 bytes) plus a 2-character group
			// (1 byte), so 9 bytes.
			var result = new byte[chars.Length / 5 * 4 + Math.Max(0, chars.Length % 5 - 1)];
			var group = new byte[4];
			var check = new char[5];

			for (int i = 0, o = 0; i < chars.Length; i += 5, o += 4)
			{
				int m = Math.Min(5, chars.Length - i);
				ulong value = 0;
				// Missing characters of a short group are padded with the highest digit (84), so
				// the value rounds up and the leading bytes are the ones encoded.
				for (int k = 0; k < 5; k++)
					value = value * 85 + (ulong)(k < m ? Alphabet.IndexOf(chars[i + k]) : 84);

				// Five digits reach 85^5 - 1 = 4,437,053,124, above uint.MaxValue (4,294,967,295).
				if (m == 5 && value > uint.MaxValue)
					throw new FormatException("The text holds an Ascii85 group out of range.");

				// A padded short group may pass 32 bits. Clamping keeps it in range, and the
				// re-encoding check below rejects a text it does not reproduce.
				value = Math.Min(value, uint.MaxValue);
				group[0] = (byte)(value >> 24);
				group[1] = (byte)(value >> 16);
				group[2] = (byte)(value >> 8);
				group[3] = (byte)value;
				Array.Copy(group, 0, result, o, m - 1);

				// a short group has one way only to be written
				if (m < 5)
				{
					// Re-encoding the decoded bytes must give back the same characters, so each
					// byte string has exactly one text.
					EncodeGroup(result, o, m - 1, check);
					for (int k = 0; k < m; k++)
					{
						if (check[k] != chars[i + k])
							throw new FormatException("The text ends with an Ascii85 group that was not written by this encoding.");
					}
				}
			}

			return result;
		}

		public bool IsValidChar(char value)
		{
			return Alphabet.IndexOf(value) >= 0;
		}

		private static void EncodeGroup(byte[] buffer, int offset, int count, char[] digits)
		{
			uint value = 0;
			// A short group is padded with zero bytes on the right.
			for (int k = 0; k < 4; k++)
				value = (value << 8) | (k < count ? buffer[offset + k] : (byte)0);

			// Digits are written from the most significant.
			for (int k = 4; k >= 0; k--)
			{
				digits[k] = Alphabet[(int)(value % 85)];
				value /= 85;
			}
		}
	}
}
