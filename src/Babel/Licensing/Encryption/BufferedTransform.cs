using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

// Buffering transform: collects bytes until a block is full and passes the block to the inner transform
internal class BufferedTransform : BufferedCipherBase {
	#region Fields

	// Buffer for one block
	internal byte[] Data;
	// Number of bytes already in the buffer
	internal int Position;

	internal bool Encrypting;

	// Inner block transform
	internal IBlockCipher Inner;
	#endregion

	#region Constructors

	/// <summary>
	/// Does no setup. A derived class must set Inner and Data (one block long) before any other
	/// member is used.
	/// </summary>
	protected BufferedTransform() {
	}

	#endregion

	#region BufferedCipherBase Implementation

	public override string AlgorithmName {
		get { return Inner.AlgorithmName; }
	}

	/// <summary>
	/// The inner cipher takes the bare parameters, so ParametersWithRandom is unwrapped. Reset
	/// drops bytes left from an earlier message.
	/// </summary>
	public override void Init(bool encrypt, ICipherParameters transform) {
		Encrypting = encrypt;
		ParametersWithRandom wrapped = transform as ParametersWithRandom;
		if (wrapped != null) {
			transform = wrapped.Parameters;
		}
		Reset();
		Inner.Init(encrypt, transform);
	}

	// Block size of the inner transform
	public override int GetBlockSize() {
		return Inner.GetBlockSize();
	}

	// How many bytes will be output (whole blocks only) after adding length bytes
	public override int GetUpdateOutputSize(int length) {
		// Example: 16-byte block, 5 buffered, 30 added: total 35, 32 output, 3 kept.
		int total = length + Position;
		int partial = total % Data.Length;
		return total - partial;
	}

	// How many bytes the final transform will output
	public override int GetOutputSize(int length) {
		// Counts buffered bytes as if emitted whole. No padding is added here.
		return length + Position;
	}

	// Adds one byte. Returns the number of bytes written
	public override int ProcessByte(byte src, byte[] dest, int offset) {
		Data[Position++] = src;

		// If the block is not full yet
		if (Position != Data.Length) {
			return 0;
		}

		// Checked only when the block fills, so dest may be null while the byte just buffers.
		if (offset + Data.Length > dest.Length) {
			throw new DataLengthException("Destination Buffer is too small");
		}

		Position = 0;
		return Inner.ProcessBlock(Data, 0, dest, offset);
	}

	public override byte[] ProcessByte(byte src) {
		int size = GetUpdateOutputSize(1);
		byte[] output = size > 0 ? new byte[size] : null;

		int written = ProcessByte(src, output, 0);

		if (size <= 0) {
			return output;
		}

		if (written < size) {
			byte[] tmpBuffer = new byte[written];
			Array.Copy(output, 0, tmpBuffer, 0, written);
			output = tmpBuffer;
		}

		return output;
	}

	public override byte[] ProcessBytes(byte[] src, int offset, int length) {
		if (src == null) throw new ArgumentNullException("src");
		// A length of zero or less returns null and buffers nothing.
		if (length < 1) return null;

		int size = GetUpdateOutputSize(length);
		byte[] tmpBuffer = size > 0 ? new byte[size] : null;

		int res = ProcessBytes(src, offset, length, tmpBuffer, 0);

		if (size <= 0) {
			return tmpBuffer;
		}

		if (res < size) {
			// make a byte array of the right size
			byte[] result = new byte[res];
			Array.Copy(tmpBuffer, 0, result, 0, res);
			tmpBuffer = result;
		}

		// Return the data
		return tmpBuffer;
	}

	public override int ProcessBytes(byte[] src, int offset, int length, byte[] dest, int outputOffset) {
		if (length < 0) throw new ArgumentException("length");
		if (length == 0) return 0;

		int blockSize = GetBlockSize();
		int dLen = GetUpdateOutputSize(length);

		// Check that enough bytes are allocated
		if (dLen > 0 && outputOffset + dLen > dest.Length) {
			throw new DataLengthException("Destination Buffer is too small");
		}

		int res = 0;
		int free = Data.Length - Position;

		// Only input larger than the free space takes this path. Input that exactly fills the
		// buffer is handled below.
		if (length > free) {
			// Fill the buffer up to a whole block and transform it
			Array.Copy(src, offset, Data, Position, free);
			res += Inner.ProcessBlock(Data, 0, dest, outputOffset);
			Position = 0;
			offset += free;
			length -= free;

			// Transform whole blocks directly, bypassing the buffer
			for (; length > Data.Length; length -= blockSize, offset += blockSize) {
				res += Inner.ProcessBlock(src, offset, dest, outputOffset + res);
			}
		}

		// Put the rest into the buffer
		Array.Copy(src, offset, Data, Position, length);
		Position += length;

		// A full buffer is processed at once, so Position stays below one block between calls.
		if (Position == Data.Length) {
			res += Inner.ProcessBlock(Data, 0, dest, outputOffset + res);
			Position = 0;
		}

		return res;
	}

	public override byte[] DoFinal() {
		byte[] res = EmptyBuffer;
		int size = GetOutputSize(0);

		if (size <= 0) {
			Reset();
			return res;
		}

		res = new byte[size];
		int written = DoFinal(res, 0);

		if (written >= res.Length) {
			return res;
		}

		byte[] tmpBuffer = new byte[written];
		Array.Copy(res, 0, tmpBuffer, 0, written);
		return tmpBuffer;
	}

	public override byte[] DoFinal(byte[] src, int offset, int length) {
		if (src == null) throw new ArgumentNullException("src");

		int size = GetOutputSize(length);
		byte[] dest = EmptyBuffer;

		if (size <= 0) {
			Reset();
			return dest;
		}

		dest = new byte[size];

		int total = length > 0 ? ProcessBytes(src, offset, length, dest, 0) : 0;
		// Adds the transformed remainder after the blocks already written.
		total += DoFinal(dest, total);

		if (total >= dest.Length) {
			return dest;
		}

		byte[] res = new byte[total];
		Array.Copy(dest, 0, res, 0, total);
		return res;
	}

	// Transforms the rest of the buffer and writes it to dest. The buffer is cleared afterwards
	public override int DoFinal(byte[] dest, int offset) {
		// Reset in finally clears the state even when this throws.
		try {
			if (Position == 0) {
				return 0;
			}

			// A partial block is an error unless the inner cipher accepts one.
			if (!Inner.IsPartialBlockOkay) {
				throw new DataLengthException(StringDecoder.Decode("", 63489));
			}

			if (offset + Position > dest.Length) {
				throw new DataLengthException(StringDecoder.Decode("", 59833));
			}

			// Transforms the whole buffer in place but copies out only Position bytes.
			Inner.ProcessBlock(Data, 0, Data, 0);
			Array.Copy(Data, 0, dest, offset, Position);

			return Position;
		} finally {
			Reset();
		}
	}

	// Clears the buffer
	public override void Reset() {
		// Zero the array
		Array.Clear(Data, 0, Data.Length);
		Position = 0;
		// Clear the inner transform
		Inner.Reset();
	}
	#endregion
}
