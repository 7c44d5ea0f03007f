/*
 * Packs values into a byte stream most significant bit first, keeping a partly filled byte in
 * buffer[0] and its used-bit count in bitCount. Whole-byte writes go straight to the stream when
 * bitCount is zero and otherwise go through WriteBitsCore, which shifts them across the byte
 * boundary. Strings and blobs are written as a WriteVarUInt32 length followed by their bytes.
 * Dispose, or a FlushBits call, must come last so that the final partial byte reaches the stream,
 * padded with zero bits.
 */
using System;
using System.IO;
using System.Text;

/// <summary>
/// Writes bit fields and values to a stream, most significant bit first.
/// </summary>
internal sealed class BitWriter : IDisposable {
    private Stream stream;
    private Encoding encoding;
    private bool leaveOpen;
    /// <summary>
    /// Slot 0 holds the pending partial byte; slots 1 to 8 are scratch space for assembling whole
    /// bytes before one stream.Write.
    /// </summary>
    private byte[] buffer;
    /// <summary>
    /// Stays between 0 and 7; bits of buffer[0] below the used ones are kept zero so later ORs can
    /// fill them.
    /// </summary>
    private int bitCount;    // bits already used in buffer[0]

    public BitWriter(Stream stream) : this(stream, Encoding.UTF8, false) {
    }

    public BitWriter(Stream stream, Encoding encoding, bool leaveOpen) {
        if (stream == null) {
            throw new ArgumentNullException(StringDecoder.czp("", 59190));
        }
        if (encoding == null) {
            throw new ArgumentNullException(StringDecoder.czp("", 58543));
        }
        this.stream = stream;
        this.encoding = encoding;
        this.leaveOpen = leaveOpen;
        this.buffer = new byte[10];
    }

    protected void Dispose(bool disposing) {
        if (disposing) {
            // Flushing before the stream is dropped writes out any pending partial byte.
            FlushBits();
            Stream s = this.stream;
            this.stream = null;
            if (s != null && !leaveOpen) {
                s.Close();
            }
        }
        this.stream = null;
        this.encoding = null;
    }

    public void Dispose() {
        GC.SuppressFinalize(this);
        Dispose(true);
    }

    /// <summary>
    /// Writes a partly filled byte and starts again at a byte boundary.
    /// </summary>
    public void FlushBits() {
        if (bitCount == 0) {
            return;
        }
        // The unused low bits go out as zero padding.
        stream.WriteByte(buffer[0]);
        bitCount = 0;
        buffer[0] = 0;
    }

    public void WriteBit(bool value) {
        WriteBitsCore(value ? 1 : 0, 1);
    }

    public void WriteBits(long value, int count) {
        if (count <= 0 || count > 64) {
            throw new ArgumentOutOfRangeException(StringDecoder.czp("", 63084));
        }
        WriteBitsCore(value, count);
    }

    public void WriteByte(byte value) {
        if (bitCount == 0) {
            stream.WriteByte(value);
            return;
        }
        WriteBitsCore(value, 8);
    }

    public void WriteBytes(byte[] bytes) {
        if (bytes == null) {
            throw new ArgumentNullException(StringDecoder.czp("", 61049));
        }
        if (bitCount == 0) {
            stream.Write(bytes, 0, bytes.Length);
            return;
        }
        for (int i = 0; i < bytes.Length; i++) {
            WriteBitsCore(bytes[i], 8);
        }
    }

    public void WriteInt16(short value) {
        if (bitCount != 0) {
            WriteBitsCore(value, 16);
            return;
        }
        // Big-endian order; the scratch starts at slot 1 so that slot 0 is never overwritten.
        buffer[1] = (byte)(value >> 8);
        buffer[2] = (byte)value;
        stream.Write(buffer, 1, 2);
    }

    public void WriteInt32(int value) {
        if (bitCount != 0) {
            WriteBitsCore(value, 32);
            return;
        }
        buffer[1] = (byte)(value >> 24);
        buffer[2] = (byte)(value >> 16);
        buffer[3] = (byte)(value >> 8);
        buffer[4] = (byte)value;
        stream.Write(buffer, 1, 4);
    }

    public void WriteInt64(long value) {
        if (bitCount != 0) {
            WriteBitsCore(value, 64);
            return;
        }
        buffer[1] = (byte)(value >> 56);
        buffer[2] = (byte)(value >> 48);
        buffer[3] = (byte)(value >> 40);
        buffer[4] = (byte)(value >> 32);
        buffer[5] = (byte)(value >> 24);
        buffer[6] = (byte)(value >> 16);
        buffer[7] = (byte)(value >> 8);
        buffer[8] = (byte)value;
        stream.Write(buffer, 1, 8);
    }

    /// <summary>
    /// Writes the length of the encoded text, then its bytes.
    /// </summary>
    public void WriteString(string value) {
        // Null and empty strings are both written as a zero length with no bytes after it.
        byte[] bytes = value == null ? new byte[0] : encoding.GetBytes(value);
        WriteVarUInt32((uint)bytes.Length);
        for (int i = 0; i < bytes.Length; i++) {
            WriteByte(bytes[i]);
        }
    }

    /// <summary>
    /// Writes a number in one, two or four bytes; the high bits of the first byte tell the size.
    /// </summary>
    public void WriteVarUInt32(uint value) {
        if (value < 128) {
            WriteByte((byte)value);
            return;
        }
        if (value < 16384) {
            // The second form covers 128 to 16383, which leaves bit 6 of the first byte clear, so
            // the top two bits read 10. For example, 300 gives 0x81 followed by 44.
            WriteByte((byte)(128u | value >> 8));
            WriteByte((byte)(value & 255u));
            return;
        }
        // The third form sets the top two bits to 11 and writes four bytes, big-endian.
        WriteByte((byte)(value >> 24 | 192u));
        WriteByte((byte)(value >> 16 & 255u));
        WriteByte((byte)(value >> 8 & 255u));
        WriteByte((byte)(value & 255u));
    }

    /// <summary>
    /// Writes the length of the data, then the data; long data starts at a byte boundary.
    /// </summary>
    public void WriteBlob(byte[] data) {
        int length = ByteUtilities.IsNullOrEmpty(data) ? 0 : data.Length;
        WriteVarUInt32((uint)length);
        if (length <= 0) {
            return;
        }
        // This alignment comes after the length prefix, so only the data itself starts on a byte
        // boundary, and WriteBytes can then take its single-write path.
        if (length > 255) {
            FlushBits();
        }
        WriteBytes(data);
    }

    /// <summary>
    /// Packs day, month and years since 2000 (0 to 127) into 16 bits.
    /// </summary>
    public void WriteDate(DateTime value) {
        int year = value.Year - 2000;
        if (year < 0) {
            year = 0;
        } else if (year > 127) {
            year = 127;
        }
        // Day takes bits 0 to 4, month bits 5 to 8, and the year offset bits 9 to 15. For example,
        // 15 March 2024 gives 15 | 96 | 12288 = 12399.
        int packed = value.Day;
        packed |= value.Month << 5;
        packed |= year << 9;
        WriteInt16((short)packed);
    }

    public void WriteDateTime(DateTime value) {
        // The year is written in full as a variable-length number, and only day and month are
        // packed into the 16 bits after it; no time of day is written.
        WriteVarUInt32((uint)value.Year);
        int packed = value.Day;
        packed |= value.Month << 5;
        WriteInt16((short)packed);
    }

    private void WriteBitsCore(long value, int count) {
        int free = 8 - bitCount;

        // When the bits fit in the pending byte with room to spare, count is at most 7, and the
        // bits are shifted to sit just below the bits already used.
        if (count < free) {
            int mask = 255 >> (8 - count);
            buffer[0] |= (byte)((value & mask) << (free - count));
            bitCount += count;
            return;
        }

        int remaining = count - free;
        // Fills the free low bits of the pending byte with the top bits of value, which completes
        // that byte.
        buffer[0] |= (byte)((value >> remaining) & (255 >> bitCount));
        bitCount = 0;

        if (remaining == 0) {
            stream.WriteByte(buffer[0]);
            buffer[0] = 0;
            return;
        }

        int fullBytes = remaining / 8;
        int index = 1;
        while (index <= fullBytes) {
            remaining -= 8;
            buffer[index] = (byte)(value >> remaining);
            index++;
        }
        // Slot 0 (the completed byte) and the full bytes in slots 1 onward are sent in one write.
        stream.Write(buffer, 0, index);
        buffer[0] = 0;

        bitCount = remaining % 8;
        if (bitCount <= 0) {
            return;
        }
        // Left-aligns the leftover low bits. For example, with bitCount 3, writing 0xABC in 12
        // bits first emits a byte ending in 21; the low 7 bits, 60, then become 120 in buffer[0],
        // and bitCount becomes 7.
        value <<= 8 - bitCount;
        buffer[0] = (byte)value;
    }
}
