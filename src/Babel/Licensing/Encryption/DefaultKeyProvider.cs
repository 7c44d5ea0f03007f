using System;
using System.Security.Cryptography;

// AES in cipher block chaining (CBC) mode on the platform implementation, without padding: CipherTransform does the padding
internal sealed class DefaultKeyProvider : IKeyProvider {
	private const int BlockSize = 16;

	private readonly Aes aes;
	private ICryptoTransform transform;
	private bool encrypt;
	private bool keyed;

	public DefaultKeyProvider() {
		aes = Aes.Create();
		aes.Mode = CipherMode.CBC;
		aes.Padding = PaddingMode.None;
	}

	public string EncryptionMethod {
		get { return "AES/CBC"; }
	}

	public bool CanTransformPartialBlock {
		get { return false; }
	}

	public void ChangeDirection(bool encrypt, RSACryptoTransform transform) {
		DataChunk chunk = transform as DataChunk;
		if (chunk == null) {
			throw new ArgumentException("AES expects a DataChunk key.", "transform");
		}

		byte[] key = chunk.Key;
		if (key.Length != 16 && key.Length != 24 && key.Length != 32) {
			throw new CipherException("AES key length must be 16, 24 or 32 bytes.");
		}

		aes.Key = key;
		aes.IV = chunk.Iv ?? new byte[BlockSize];
		this.encrypt = encrypt;
		keyed = true;
		Clear();
	}

	public int Forward() {
		return BlockSize;
	}

	public int TransformBlock(byte[] src, int offset, byte[] dest, int outputOffset) {
		if (transform == null) {
			throw new CipherException("AES is not initialised.");
		}
		if (offset + BlockSize > src.Length) {
			throw new TransformException("Input buffer is too short");
		}
		if (outputOffset + BlockSize > dest.Length) {
			throw new TransformException("Destination Buffer is too small");
		}

		return transform.TransformBlock(src, offset, BlockSize, dest, outputOffset);
	}

	// Starts the chain again from the initialisation vector
	public void Clear() {
		if (transform != null) {
			transform.Dispose();
			transform = null;
		}
		if (keyed) {
			transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
		}
	}
}
