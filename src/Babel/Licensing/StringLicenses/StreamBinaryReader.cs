/*
 * Reads values from a stream bit by bit, most significant bit first, while also offering aligned
 * big-endian integers, variable-length integers, length-prefixed byte arrays and strings, and
 * packed dates. Every read first calls EnsureBits to pull just enough whole bytes into a small
 * buffer, then ReadBitsCore takes the bits out of it. Between calls, the only state is a partly
 * used byte kept in buffer[0] and the count of its bits already read. When that count is zero, the
 * multi-byte readers take bytes straight from the buffer without shifting.
 */
using System;
using System.IO;
using System.Text;

internal sealed class StreamBinaryReader : IDisposable
{
	/// <summary>
	/// Uses UTF-8 for strings and closes the stream when disposed.
	/// </summary>
	public StreamBinaryReader(Stream stream) : this(stream, Encoding.UTF8, false)
	{
	}

	public StreamBinaryReader(Stream stream, Encoding encoding, bool leaveOpen)
	{
		if (stream == null)
		{
			throw new ArgumentNullException(StringDecoder.czp("㡇帉㡋懍㠏渑㠓眕㠗弙䣛㧝㠟购奥䣣研㡧择㣫笭䣯朱㡳斵㣷朹䣻㧽㥿极㢃", 59190));
		}
		if (encoding == null)
		{
			throw new ArgumentNullException(StringDecoder.czp("㠇崉㡋悍㣏崑䣓崕䣗嵙䣛朝㡟朡㣣匥㥧怩㣫憭㡯昱㥳栵㡷杹㥻弽㤿獁㣃", 58543));
		}
		this.stream = stream;
		this.encoding = encoding;
		this.leaveOpen = leaveOpen;
		// Ten bytes covers the worst case of a 64-bit read: one partly used byte in slot 0 plus up
		// to eight fresh bytes after it.
		this.buffer = new byte[10];
	}

	/// <summary>
	/// Both branches drop the stream and encoding references, but only a real dispose closes the
	/// stream, and only when leaveOpen is false.
	/// </summary>
	protected void Dispose(bool disposing)
	{
		if (!disposing)
		{
			this.stream = null;
			this.encoding = null;
		}
		else
		{
			if (this.stream != null && !this.leaveOpen)
			{
				this.stream.Close();
			}
			this.stream = null;
			this.encoding = null;
		}
	}

	public void Dispose()
	{
		GC.SuppressFinalize(this);
		this.Dispose(true);
	}

	public Stream BaseStream
	{
		get
		{
			return this.stream;
		}
	}

	internal static void ThrowEndOfStream()
	{
		throw new EndOfStreamException(StringDecoder.czp("䑌嵎撐化儒圔掖夘嵚壜䥞㘠壢塤懦堨䥪敬售䥰攲䥴吶䑸䥺常压䥾压用头唼㘾", 58868));
	}

	/// <summary>
	/// Discards any unread bits of the current byte, so the next read starts at a fresh byte from
	/// the stream.
	/// </summary>
	internal void AlignToByte()
	{
		this.bitPosition = 0;
	}

	public bool ReadBoolean()
	{
		this.EnsureBits(1);
		return this.ReadBitsCore(1) > 0L;
	}

	/// <summary>
	/// Accepts 1 to 64 bits; a 64-bit read fills the whole long, so its first bit becomes the sign.
	/// </summary>
	public long ReadBits(int bits)
	{
		if (bits <= 0 || bits > 64)
		{
			throw new ArgumentOutOfRangeException(StringDecoder.czp("䑌嵎撐化儒圔栖䅘崚夜䍞搠䱢䑤㩦弨堪變䥮晰堲䡴䱶䑸䥺常夼塾唀獂", 63084));
		}
		this.EnsureBits(bits);
		return this.ReadBitsCore(bits);
	}

	public byte ReadByte()
	{
		this.EnsureBits(8);
		// When aligned, EnsureBits has just read one byte into buffer[0], so it is returned as is.
		if (this.bitPosition != 0)
		{
			return (byte)this.ReadBitsCore(8);
		}
		return this.buffer[0];
	}

	public byte[] ReadBytes(int count)
	{
		if (count == 0)
		{
			return new byte[0];
		}
		// Grows the array by doubling, capped at count, as data arrives: for count 200000 the
		// sizes are 81920, 163840, then 200000.
		byte[] result = new byte[Math.Min(count, ReadChunkSize)];
		int total = 0;
		while (total < count)
		{
			if (total == result.Length)
			{
				Array.Resize<byte>(ref result, (int)Math.Min((long)count, (long)result.Length * 2L));
			}
			// Mid-byte, each byte must be shifted out through the bit path one at a time; aligned,
			// the stream fills the array directly.
			if (this.bitPosition != 0)
			{
				this.EnsureBits(8);
				result[total++] = (byte)this.ReadBitsCore(8);
			}
			else
			{
				int read = this.stream.Read(result, total, result.Length - total);
				if (read <= 0)
				{
					ThrowEndOfStream();
				}
				total += read;
			}
		}
		return result;
	}

	private const int ReadChunkSize = 81920;

	public int ReadInt32()
	{
		this.EnsureBits(32);
		if (this.bitPosition != 0)
		{
			return (int)this.ReadBitsCore(32);
		}
		// Aligned reads are big-endian: buffer[0] is the most significant byte.
		return (int)this.buffer[3] | (int)this.buffer[2] << 8 | (int)this.buffer[1] << 16 | (int)this.buffer[0] << 24;
	}

	public long ReadInt64()
	{
		this.EnsureBits(64);
		if (this.bitPosition != 0)
		{
			return this.ReadBitsCore(64);
		}
		uint low = (uint)((int)this.buffer[7] | (int)this.buffer[6] << 8 | (int)this.buffer[5] << 16 | (int)this.buffer[4] << 24);
		return (long)((int)this.buffer[3] | (int)this.buffer[2] << 8 | (int)this.buffer[1] << 16 | (int)this.buffer[0] << 24) << 32 | (long)((ulong)low);
	}

	public ushort ReadUInt16()
	{
		this.EnsureBits(16);
		if (this.bitPosition != 0)
		{
			return (ushort)this.ReadBitsCore(16);
		}
		return (ushort)((int)this.buffer[1] | (int)this.buffer[0] << 8);
	}

	public string ReadString()
	{
		// A zero length gives an empty string without touching the stream.
		uint length = this.Read7BitEncodedUInt32();
		if (length <= 0U)
		{
			return string.Empty;
		}
		byte[] bytes = this.ReadBytes((int)length);
		return this.encoding.GetString(bytes, 0, bytes.Length);
	}

	public DateTime ReadDosDate()
	{
		// The low 5 bits give the day, the next 4 the month, and the top 7 a year offset from
		// 2000.
		ushort num = this.ReadUInt16();
		int num2 = (int)(num & 31);
		int num3 = (int)(num >> 5 & 15);
		return new DateTime((int)(num >> 9) + 2000, num3, num2);
	}

	public DateTime ReadDosDateTime()
	{
		// Here the year comes from its own variable-length integer, and the top 7 bits of the word
		// are ignored.
		uint year = this.Read7BitEncodedUInt32();
		ushort num = this.ReadUInt16();
		int day = (int)(num & 31);
		int month = (int)(num >> 5 & 15);
		return new DateTime((int)year, month, day);
	}

	/// <summary>
	/// The first byte's top bits select the size: 0 gives a 7-bit value in one byte, 10 gives 14
	/// bits in two bytes, and 11 gives 30 bits in four. For example, 0x81 0x2C gives (1 &lt;&lt; 8)
	/// | 0x2C = 300.
	/// </summary>
	public uint Read7BitEncodedUInt32()
	{
		byte first = this.ReadByte();
		if ((first & 128) == 0)
		{
			return (uint)first;
		}
		if ((first & 64) == 0)
		{
			return (uint)((first & 63) << 8) | (uint)this.ReadByte();
		}
		return (uint)((first & 63) << 24 | (int)this.ReadByte() << 16 | (int)this.ReadByte() << 8 | (int)this.ReadByte());
	}

	public byte[] ReadLengthPrefixedBytes()
	{
		int length = (int)this.Read7BitEncodedUInt32();
		if (length <= 0)
		{
			return new byte[0];
		}
		// Longer arrays skip the rest of the current byte first, so they can be read from the
		// stream in bulk.
		if (length > 255)
		{
			this.AlignToByte();
		}
		return this.ReadBytes(length);
	}

	/// <summary>
	/// Takes bits first from the rest of buffer[0], then from whole bytes at buffer[1..], and then
	/// from the top bits of one last byte. Each step shifts the value left to make room.
	/// </summary>
	private long ReadBitsCore(int bits)
	{
		int available = 8 - this.bitPosition;
		if (bits < available)
		{
			long result = this.ExtractBits(0, this.bitPosition, bits);
			this.bitPosition += bits;
			return result;
		}
		long value = this.ExtractBits(0, this.bitPosition, available);
		int remaining = bits - available;
		this.bitPosition = 0;
		if (remaining == 0)
		{
			return value;
		}
		int fullBytes = remaining / 8;
		int i;
		for (i = 0; i < fullBytes; i++)
		{
			value <<= 8;
			value |= (long)((ulong)this.buffer[i + 1]);
		}
		this.bitPosition = remaining % 8;
		if (this.bitPosition > 0)
		{
			value <<= this.bitPosition;
			value |= (long)((ulong)((byte)this.ExtractBits(++i, 0, this.bitPosition)));
			// Keeps the last, partly read byte in slot 0, where the next call expects it.
			this.buffer[0] = this.buffer[i];
		}
		return value;
	}

	/// <summary>
	/// Returns bitsToRead bits starting bitOffset bits from the top. For example, offset 3 and 2
	/// bits shift right by 3 and mask with 3.
	/// </summary>
	private int ExtractBits(int bufferIndex, int bitOffset, int bitsToRead)
	{
		int shift = 8 - bitsToRead;
		return (int)(this.buffer[bufferIndex] >> shift - bitOffset & 255 >> shift);
	}

	/// <summary>
	/// Reads only the bytes missing after the unread bits of buffer[0], placing them at index 1 if
	/// that byte is still in use. Short reads loop, and end of stream throws.
	/// </summary>
	private void EnsureBits(int bits)
	{
		bool hasPartialByte = this.bitPosition != 0;
		int available;
		if (hasPartialByte)
		{
			available = 8 - this.bitPosition;
		}
		else
		{
			available = 0;
		}
		if (bits <= available)
		{
			return;
		}
		int missing = bits - available;
		int fullBytes = missing / 8;
		int partialByte = (missing % 8 == 0) ? 0 : 1;
		int byteCount = fullBytes + partialByte;
		for (int read = 0, got; read < byteCount; read += got)
		{
			got = this.stream.Read(this.buffer, (hasPartialByte ? 1 : 0) + read, byteCount - read);
			if (got <= 0)
			{
				ThrowEndOfStream();
			}
		}
	}

	private Stream stream;

	private Encoding encoding;

	private bool leaveOpen;

	private byte[] buffer;

	/// <summary>
	/// Bits already read from buffer[0]; zero means no partial byte is held.
	/// </summary>
	private int bitPosition;
}
