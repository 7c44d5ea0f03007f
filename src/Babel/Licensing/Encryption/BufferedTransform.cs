using System;

// Buffering transform: collects bytes until a block is full and passes the block to the inner transform
internal class BufferedTransform : TransformBase {
	#region Fields

	// Buffer for one block
	internal byte[] Data;
	// Number of bytes already in the buffer
	internal int Position;

	internal bool Encrypting;

	// Inner block transform
	internal IKeyProvider Inner;
	#endregion

	#region Constructors

	protected BufferedTransform() {
	}

	#endregion

	#region TransformBase Implementation

	public override string Name {
		get { return Inner.EncryptionMethod; }
	}

	public override void ChangeDirection(bool encrypt, RSACryptoTransform transform) {
		Encrypting = encrypt;
		WrappedStream wrapped = transform as WrappedStream;
		if (wrapped != null) {
			transform = wrapped.Inner;
		}
		Clear();
		Inner.ChangeDirection(encrypt, transform);
	}

	// Block size of the inner transform
	public override int Forward() {
		return Inner.Forward();
	}

	// How many bytes will be output (whole blocks only) after adding length bytes
	public override int RawData2Id(int length) {
		int total = length + Position;
		int partial = total % Data.Length;
		return total - partial;
	}

	// How many bytes the final transform will output
	public override int Id2RawData(int length) {
		return length + Position;
	}

	// Adds one byte. Returns the number of bytes written
	public override int TransformBlock(byte src, byte[] dest, int offset) {
		Data[Position++] = src;

		// If the block is not full yet
		if (Position != Data.Length) {
			return 0;
		}

		if (offset + Data.Length > dest.Length) {
			throw new TransformException("Destination Buffer is too small");
		}

		Position = 0;
		return Inner.TransformBlock(Data, 0, dest, offset);
	}

	public override byte[] TransformBlock(byte src) {
		int size = RawData2Id(1);
		byte[] output = size > 0 ? new byte[size] : null;

		int written = TransformBlock(src, output, 0);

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

	public override byte[] TransformBlock(byte[] src, int offset, int length) {
		if (src == null) throw new ArgumentNullException("src");
		if (length < 1) return null;

		int size = RawData2Id(length);
		byte[] tmpBuffer = size > 0 ? new byte[size] : null;

		int res = TransformBlock(src, offset, length, tmpBuffer, 0);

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

	public override int TransformBlock(byte[] src, int offset, int length, byte[] dest, int outputOffset) {
		if (length < 0) throw new ArgumentException("length");
		if (length == 0) return 0;

		int blockSize = Forward();
		int dLen = RawData2Id(length);

		// Check that enough bytes are allocated
		if (dLen > 0 && outputOffset + dLen > dest.Length) {
			throw new TransformException("Destination Buffer is too small");
		}

		int res = 0;
		int free = Data.Length - Position;

		if (length > free) {
			// Fill the buffer up to a whole block and transform it
			Array.Copy(src, offset, Data, Position, free);
			res += Inner.TransformBlock(Data, 0, dest, outputOffset);
			Position = 0;
			offset += free;
			length -= free;

			// Transform whole blocks directly, bypassing the buffer
			for (; length > Data.Length; length -= blockSize, offset += blockSize) {
				res += Inner.TransformBlock(src, offset, dest, outputOffset + res);
			}
		}

		// Put the rest into the buffer
		Array.Copy(src, offset, Data, Position, length);
		Position += length;

		if (Position == Data.Length) {
			res += Inner.TransformBlock(Data, 0, dest, outputOffset + res);
			Position = 0;
		}

		return res;
	}

	public override byte[] TransformFinalBlock() {
		byte[] res = m_emptyArray;
		int size = Id2RawData(0);

		if (size <= 0) {
			Clear();
			return res;
		}

		res = new byte[size];
		int written = TransformFinalBlock(res, 0);

		if (written >= res.Length) {
			return res;
		}

		byte[] tmpBuffer = new byte[written];
		Array.Copy(res, 0, tmpBuffer, 0, written);
		return tmpBuffer;
	}

	public override byte[] TransformFinalBlock(byte[] src, int offset, int length) {
		if (src == null) throw new ArgumentNullException("src");

		int size = Id2RawData(length);
		byte[] dest = m_emptyArray;

		if (size <= 0) {
			Clear();
			return dest;
		}

		dest = new byte[size];

		int total = length > 0 ? TransformBlock(src, offset, length, dest, 0) : 0;
		total += TransformFinalBlock(dest, total);

		if (total >= dest.Length) {
			return dest;
		}

		byte[] res = new byte[total];
		Array.Copy(dest, 0, res, 0, total);
		return res;
	}

	// Transforms the rest of the buffer and writes it to dest. The buffer is cleared afterwards
	public override int TransformFinalBlock(byte[] dest, int offset) {
		try {
			if (Position == 0) {
				return 0;
			}

			if (!Inner.CanTransformPartialBlock) {
				throw new TransformException(StringDecoder.Decode("", 63489));
			}

			if (offset + Position > dest.Length) {
				throw new TransformException(StringDecoder.Decode("", 59833));
			}

			Inner.TransformBlock(Data, 0, Data, 0);
			Array.Copy(Data, 0, dest, offset, Position);

			return Position;
		} finally {
			Clear();
		}
	}

	// Clears the buffer
	public override void Clear() {
		// Zero the array
		Array.Clear(Data, 0, Data.Length);
		Position = 0;
		// Clear the inner transform
		Inner.Clear();
	}
	#endregion
}
