using System;

// Ключ блочного шифра и, при необходимости, вектор инициализации (без него цепочка начинается с нулей)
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
