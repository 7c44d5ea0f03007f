using System;
using System.IO;
using System.Text;

internal sealed class StreamBinaryReader : IDisposable
{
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
		this.buffer = new byte[10];
	}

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

	internal void AlignToByte()
	{
		this.bitPosition = 0;
	}

	public bool ReadBoolean()
	{
		this.EnsureBits(1);
		return this.ReadBitsCore(1) > 0L;
	}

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
		if (this.bitPosition != 0)
		{
			return (byte)this.ReadBitsCore(8);
		}
		return this.buffer[0];
	}

	public byte[] ReadBytes(int bytes)
	{
		if (bytes == 0)
		{
			return new byte[0];
		}
		byte[] array = new byte[Math.Min(bytes, ReadChunkSize)];
		int count = 0;
		while (count < bytes)
		{
			if (count == array.Length)
			{
				Array.Resize<byte>(ref array, (int)Math.Min((long)bytes, (long)array.Length * 2L));
			}
			if (this.bitPosition != 0)
			{
				this.EnsureBits(8);
				array[count++] = (byte)this.ReadBitsCore(8);
			}
			else
			{
				int read = this.stream.Read(array, count, array.Length - count);
				if (read <= 0)
				{
					ThrowEndOfStream();
				}
				count += read;
			}
		}
		return array;
	}

	private const int ReadChunkSize = 81920;

	public int ReadInt32()
	{
		this.EnsureBits(32);
		if (this.bitPosition != 0)
		{
			return (int)this.ReadBitsCore(32);
		}
		return (int)this.buffer[3] | (int)this.buffer[2] << 8 | (int)this.buffer[1] << 16 | (int)this.buffer[0] << 24;
	}

	public long ReadInt64()
	{
		this.EnsureBits(64);
		if (this.bitPosition != 0)
		{
			return this.ReadBitsCore(64);
		}
		uint num = (uint)((int)this.buffer[7] | (int)this.buffer[6] << 8 | (int)this.buffer[5] << 16 | (int)this.buffer[4] << 24);
		return (long)((int)this.buffer[3] | (int)this.buffer[2] << 8 | (int)this.buffer[1] << 16 | (int)this.buffer[0] << 24) << 32 | (long)((ulong)num);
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
		uint num = this.Read7BitEncodedUInt32();
		if (num <= 0U)
		{
			return string.Empty;
		}
		byte[] array = this.ReadBytes((int)num);
		return this.encoding.GetString(array, 0, array.Length);
	}

	public DateTime ReadDosDate()
	{
		ushort num = this.ReadUInt16();
		int num2 = (int)(num & 31);
		int num3 = (int)(num >> 5 & 15);
		return new DateTime((int)(num >> 9) + 2000, num3, num2);
	}

	public DateTime ReadDosDateTime()
	{
		uint year = this.Read7BitEncodedUInt32();
		ushort num = this.ReadUInt16();
		int day = (int)(num & 31);
		int month = (int)(num >> 5 & 15);
		return new DateTime((int)year, month, day);
	}

	public uint Read7BitEncodedUInt32()
	{
		byte b = this.ReadByte();
		if ((b & 128) == 0)
		{
			return (uint)b;
		}
		if ((b & 64) == 0)
		{
			return (uint)((b & 63) << 8) | (uint)this.ReadByte();
		}
		return (uint)((b & 63) << 24 | (int)this.ReadByte() << 16 | (int)this.ReadByte() << 8 | (int)this.ReadByte());
	}

	public byte[] ReadLengthPrefixedBytes()
	{
		int num = (int)this.Read7BitEncodedUInt32();
		if (num <= 0)
		{
			return new byte[0];
		}
		if (num > 255)
		{
			this.AlignToByte();
		}
		return this.ReadBytes(num);
	}

	private long ReadBitsCore(int bits)
	{
		int num = 8 - this.bitPosition;
		if (bits < num)
		{
			long result = this.ExtractBits(0, this.bitPosition, bits);
			this.bitPosition += bits;
			return result;
		}
		long num2 = this.ExtractBits(0, this.bitPosition, num);
		int length = bits - num;
		this.bitPosition = 0;
		if (length == 0)
		{
			return num2;
		}
		int num3 = length / 8;
		int i;
		for (i = 0; i < num3; i++)
		{
			num2 <<= 8;
			num2 |= (long)((ulong)this.buffer[i + 1]);
		}
		this.bitPosition = length % 8;
		if (this.bitPosition > 0)
		{
			num2 <<= this.bitPosition;
			num2 |= (long)((ulong)((byte)this.ExtractBits(++i, 0, this.bitPosition)));
			this.buffer[0] = this.buffer[i];
		}
		return num2;
	}

	private int ExtractBits(int bufferIndex, int tracking, int bitsToRead)
	{
		int num = 8 - bitsToRead;
		return (int)(this.buffer[bufferIndex] >> num - tracking & 255 >> num);
	}

	private void EnsureBits(int bits)
	{
		bool flag = this.bitPosition != 0;
		int num;
		if (flag)
		{
			num = 8 - this.bitPosition;
		}
		else
		{
			num = 0;
		}
		if (bits <= num)
		{
			return;
		}
		int num2 = bits - num;
		int num3 = num2 / 8;
		int num4 = (num2 % 8 == 0) ? 0 : 1;
		int num5 = num3 + num4;
		for (int read = 0, got; read < num5; read += got)
		{
			got = this.stream.Read(this.buffer, (flag ? 1 : 0) + read, num5 - read);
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

	private int bitPosition;
}
