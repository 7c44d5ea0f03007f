using System;
using System.Text;

namespace Babel.Licensing
{
	/// <summary>
	/// Base32 (RFC 4648 alphabet, upper case, no padding): five bits a character.
	/// Group separators ('-') and white space in the text are skipped.
	/// </summary>
	public sealed class Base32Encoding : IEncoding
	{
		private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

		/// <summary>
		/// Tells whether the text holds Base32 characters only (separators aside) in a count that encodes whole bytes.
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
				else if (!IsSeparator(c))
					return false;
			}

			// n bytes take ceil(8n / 5) characters, so texts end with a remainder of 0, 2, 4, 5 or
			// 7 characters modulo 8. For example, 1 byte gives 2 characters and 4 bytes give 7.
			return count > 0 && IsWholeBytes(count);
		}

		public string Encode(byte[] buffer)
		{
			if (buffer == null) throw new ArgumentNullException("buffer");

			// The capacity is ceil(8n / 5): 3 bytes give 5 characters.
			var sb = new StringBuilder((buffer.Length * 8 + 4) / 5);
			int value = 0;
			int bits = 0;

			for (var i = 0; i < buffer.Length; i++)
			{
				value = (value << 8) | buffer[i];
				bits += 8;

				while (bits >= 5)
				{
					bits -= 5;
					sb.Append(Alphabet[(value >> bits) & 31]);
				}

				// Only the bits not yet written are kept, so value never holds more than 12 bits.
				value &= (1 << bits) - 1;
			}

			// The last character is padded with zero low bits. Decode requires those bits to be
			// zero.
			if (bits > 0)
				sb.Append(Alphabet[(value << (5 - bits)) & 31]);

			return sb.ToString();
		}

		public byte[] Decode(string encoded)
		{
			if (encoded == null) throw new ArgumentNullException("encoded");

			// Separators are counted here too, so this is an upper bound, cut down at the end.
			var result = new byte[encoded.Length * 5 / 8];
			int value = 0;
			int bits = 0;
			int count = 0;
			int index = 0;

			foreach (char c in encoded)
			{
				int digit = Alphabet.IndexOf(c);
				if (digit < 0)
				{
					if (IsSeparator(c))
						continue;

					throw new FormatException("The text holds a character that is not Base32: '" + c + "'.");
				}

				count++;
				value = (value << 5) | digit;
				bits += 5;

				if (bits >= 8)
				{
					bits -= 8;
					result[index++] = (byte)(value >> bits);
					value &= (1 << bits) - 1;
				}
			}

			// the unused low bits of the last character are zero in a text this class wrote
			if (!IsWholeBytes(count) || value != 0)
				throw new FormatException("The text is not a whole Base32 string.");

			if (index != result.Length)
				Array.Resize(ref result, index);

			return result;
		}

		public bool IsValidChar(char value)
		{
			return Alphabet.IndexOf(value) >= 0;
		}

		private static bool IsWholeBytes(int count)
		{
			int rest = count % 8;
			// A remainder of 1, 3 or 6 characters modulo 8 cannot come from whole bytes.
			return rest != 1 && rest != 3 && rest != 6;
		}

		internal static bool IsSeparator(char c)
		{
			return c == '-' || char.IsWhiteSpace(c) || char.IsControl(c);
		}
	}
}
