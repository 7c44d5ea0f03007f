using System;

// Block cipher with PKCS#7 padding on top of BufferedTransform. With an IV provider
// each message gets a new IV: it is the first block of the ciphertext and is read from there on decryption
internal sealed class CipherTransform : BufferedTransform {
	private readonly IIvProvider ivProvider;
	private IIvProvider messageIvProvider;
	private DataChunk key;
	private bool encrypt;

	public CipherTransform(IKeyProvider cipher) : this(cipher, null) {
	}

	public CipherTransform(IKeyProvider cipher, IIvProvider ivProvider) {
		if (cipher == null) throw new ArgumentNullException("cipher");
		Inner = cipher;
		Data = new byte[cipher.Forward()];
		this.ivProvider = ivProvider;
	}

	// Prepares encryption (encrypt) or decryption with the key in parameters (a DataChunk, possibly inside a WrappedStream)
	public void Init(bool encrypt, RSACryptoTransform parameters) {
		WrappedStream wrapped = parameters as WrappedStream;
		key = (wrapped != null ? wrapped.Inner : parameters) as DataChunk;
		if (key == null) {
			throw new CipherException("The cipher expects a DataChunk key.");
		}

		messageIvProvider = wrapped != null ? wrapped.IvProvider : ivProvider;
		this.encrypt = encrypt;
		ChangeDirection(encrypt, key);
	}

	// Encrypts or decrypts the whole message
	public byte[] DoFinal(byte[] input) {
		if (input == null) throw new ArgumentNullException("input");
		if (key == null) throw new CipherException("The cipher is not initialised.");

		int blockSize = Forward();
		byte[] iv = null;
		int offset = 0;

		if (messageIvProvider != null) {
			if (encrypt) {
				iv = messageIvProvider.CreateIv(blockSize);
			}
			else {
				if (input.Length < blockSize) throw new TransformException("Input is too short to hold the IV");
				iv = new byte[blockSize];
				Array.Copy(input, iv, blockSize);
				offset = blockSize;
			}
			ChangeDirection(encrypt, new DataChunk(key.Key, iv));
		}

		int length = input.Length - offset;
		return encrypt ? Encrypt(input, length, iv) : Decrypt(input, offset, length);
	}

	private byte[] Encrypt(byte[] input, int length, byte[] iv) {
		int blockSize = Data.Length;
		int ivLength = iv == null ? 0 : iv.Length;
		byte[] output = new byte[ivLength + (length / blockSize + 1) * blockSize];

		if (iv != null) Array.Copy(iv, output, ivLength);

		try {
			int written = ivLength + TransformBlock(input, 0, length, output, ivLength);

			// PKCS#7: pad the last block with the number of bytes added
			byte pad = (byte)(blockSize - Position);
			for (int i = Position; i < blockSize; i++) Data[i] = pad;
			Inner.TransformBlock(Data, 0, output, written);
			return output;
		} finally {
			Clear();
		}
	}

	private byte[] Decrypt(byte[] input, int offset, int length) {
		int blockSize = Data.Length;
		if (length == 0 || length % blockSize != 0) {
			throw new TransformException("Input is not a whole number of blocks");
		}

		byte[] plain = new byte[length];
		try {
			TransformBlock(input, offset, length, plain, 0);
		} finally {
			Clear();
		}

		int pad = plain[length - 1];
		if (pad < 1 || pad > blockSize) throw new CipherException("Pad block corrupted");
		for (int i = length - pad; i < length; i++) {
			if (plain[i] != pad) throw new CipherException("Pad block corrupted");
		}

		byte[] result = new byte[length - pad];
		Array.Copy(plain, result, result.Length);
		return result;
	}
}
