using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;

// Block cipher with PKCS#7 padding on top of BufferedTransform. With an IV provider
// each message gets a new IV: it is the first block of the ciphertext and is read from there on decryption
internal sealed class CipherTransform : BufferedTransform {
	private readonly IIvProvider ivProvider;
	private KeyParameter key;
	private bool encrypt;

	public CipherTransform(IBlockCipher cipher) : this(cipher, null) {
	}

	/// <summary>
	/// Data is one cipher block, as BufferedTransform needs. With a null ivProvider no IV is added
	/// or read.
	/// </summary>
	public CipherTransform(IBlockCipher cipher, IIvProvider ivProvider) {
		if (cipher == null) throw new ArgumentNullException("cipher");
		Inner = cipher;
		Data = new byte[cipher.GetBlockSize()];
		this.ivProvider = ivProvider;
	}

	// Prepares encryption (encrypt) or decryption with the key in parameters (a KeyParameter, possibly inside a ParametersWithRandom)
	public override void Init(bool encrypt, ICipherParameters parameters) {
		ParametersWithRandom wrapped = parameters as ParametersWithRandom;
		// Only the key is kept. Each message gets its IV in DoFinal.
		key = (wrapped != null ? wrapped.Parameters : parameters) as KeyParameter;
		if (key == null) {
			throw new CryptoException("The cipher expects a KeyParameter key.");
		}

		this.encrypt = encrypt;
		base.Init(encrypt, key);
	}

	// Encrypts or decrypts the whole message
	public override byte[] DoFinal(byte[] input) {
		if (input == null) throw new ArgumentNullException("input");
		if (key == null) throw new CryptoException("The cipher is not initialised.");

		int blockSize = GetBlockSize();
		byte[] iv = null;
		int offset = 0;

		if (ivProvider != null) {
			if (encrypt) {
				iv = ivProvider.CreateIv(blockSize);
			}
			else {
				// Decryption input must be the IV followed by the ciphertext.
				if (input.Length < blockSize) throw new DataLengthException("Input is too short to hold the IV");
				iv = new byte[blockSize];
				Array.Copy(input, iv, blockSize);
				offset = blockSize;
			}
			// Re-initialising also resets the buffer before the message.
			base.Init(encrypt, new ParametersWithIV(key, iv));
		}

		int length = input.Length - offset;
		return encrypt ? Encrypt(input, length, iv) : Decrypt(input, offset, length);
	}

	private byte[] Encrypt(byte[] input, int length, byte[] iv) {
		int blockSize = Data.Length;
		int ivLength = iv == null ? 0 : iv.Length;
		// Always leaves room for one more block of padding. With 16-byte blocks and an IV, 20
		// bytes in gives 16 + 32 = 48 out, and 32 bytes in gives 16 + 48 = 64.
		byte[] output = new byte[ivLength + (length / blockSize + 1) * blockSize];

		if (iv != null) Array.Copy(iv, output, ivLength);

		try {
			int written = ivLength + ProcessBytes(input, 0, length, output, ivLength);

			// PKCS#7: pad the last block with the number of bytes added
			byte pad = (byte)(blockSize - Position);
			for (int i = Position; i < blockSize; i++) Data[i] = pad;
			Inner.ProcessBlock(Data, 0, output, written);
			return output;
		} finally {
			// Clears buffered plaintext even on failure.
			Reset();
		}
	}

	private byte[] Decrypt(byte[] input, int offset, int length) {
		int blockSize = Data.Length;
		// Empty or partial-block input fails before anything is decrypted.
		if (length == 0 || length % blockSize != 0) {
			throw new DataLengthException("Input is not a whole number of blocks");
		}

		byte[] plain = new byte[length];
		try {
			ProcessBytes(input, offset, length, plain, 0);
		} finally {
			Reset();
		}

		int pad = plain[length - 1];
		if (pad < 1 || pad > blockSize) throw new InvalidCipherTextException("Pad block corrupted");
		// Every pad byte must equal the pad length, or the text is rejected.
		for (int i = length - pad; i < length; i++) {
			if (plain[i] != pad) throw new InvalidCipherTextException("Pad block corrupted");
		}

		byte[] result = new byte[length - pad];
		Array.Copy(plain, result, result.Length);
		return result;
	}
}
