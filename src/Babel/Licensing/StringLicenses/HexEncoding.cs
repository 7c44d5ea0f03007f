/*
 * Converts between byte arrays and hexadecimal text. Encode writes two uppercase digits per byte,
 * high nibble first, and Decode reverses this, accepting digits in either case. The two private
 * HexValue overloads map a single digit in each direction. TryDecode wraps Decode so that any
 * exception becomes a false result with a null buffer.
 */
using System;
using System.Text;

namespace Babel.Licensing
{
	public sealed class HexEncoding : IEncoding
	{
		public static bool TryDecode(string encoded, out byte[] buffer)
		{
			try
			{
				var encoding = new HexEncoding();
				buffer = encoding.Decode(encoded);
				return true;
			}
			catch (Exception) { }

			buffer = null;
			return false;
		}

		public byte[] Decode(string encoded)
		{
			#region Assertions
			if (encoded == null) throw new ArgumentNullException("encoded");
			#endregion

			// An odd-length input gets one extra byte; for example "ABC", of length 3, gives a
			// 2-byte result.
			var result = new byte[(encoded.Length + 1) / 2];

			if (encoded.Length % 2 > 0)
			{
				// Padding with a leading zero makes "ABC" read as "0ABC", which decodes to 0x0A,
				// 0xBC.
				encoded = encoded.PadLeft(result.Length * 2, '0');
			}

			for (var i = 0; i < encoded.Length; i += 2)
			{
				var high = HexEncoding.HexValue(encoded[i]);
				var low = HexEncoding.HexValue(encoded[i + 1]);

				result[i / 2] = (byte)((high << 4) | low);
			}

			return result;
		}

		public string Encode(byte[] buffer)
		{
			#region Assertions
			if (buffer == null) throw new ArgumentNullException("buffer");
			#endregion

			var sb = new StringBuilder(buffer.Length * 2);

			for (var i = 0; i < buffer.Length; i++)
			{
				var value = buffer[i];

				sb.Append(HexEncoding.HexValue((byte)(value >> 4)));
				sb.Append(HexEncoding.HexValue((byte)(value & 0xF)));
			}

			return sb.ToString();
		}

		public bool IsValidChar(char value)
		{
			return HexEncoding.IsValidHexChar(value);
		}

		private static int HexValue(char value)
		{
			if (value >= '0' && value <= '9') return value - '0';
			if (value >= 'A' && value <= 'F') return value - ('A' - 0xA);
			if (value >= 'a' && value <= 'f') return value - ('a' - 0xA);

			throw new ArgumentException("Invalid hex character");
		}

		private static char HexValue(byte value)
		{
			// Nibbles 10 to 15 map to 'A' to 'F', so Encode output is always uppercase.
			return (char)((value < 0xA) ? value + '0' : value + ('A' - 0xA));
		}

		private static bool IsValidHexChar(char value)
		{
			if (value >= '0' && value <= '9') return true;
			if (value >= 'A' && value <= 'F') return true;
			if (value >= 'a' && value <= 'f') return true;

			return false;
		}
	}
}
