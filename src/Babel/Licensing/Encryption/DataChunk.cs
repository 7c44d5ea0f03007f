using System;

// Block cipher key and, if needed, an initialisation vector (without one the chain starts from zeros)
internal sealed class DataChunk : RSACryptoTransform {
	private readonly byte[] key;
	private readonly byte[] iv;

	public DataChunk(byte[] key) : this(key, null) {
	}

	public DataChunk(byte[] key, byte[] iv) {
		if (key == null) throw new ArgumentNullException("key");
		this.key = (byte[])key.Clone();
		this.iv = iv == null ? null : (byte[])iv.Clone();
	}

	public byte[] Key {
		get { return (byte[])key.Clone(); }
	}

	public byte[] Iv {
		get { return iv == null ? null : (byte[])iv.Clone(); }
	}
}
