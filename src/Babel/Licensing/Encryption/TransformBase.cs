using System;

// Base streaming transform: bytes are fed in portions, the rest is output by the final transform
internal abstract class TransformBase {
	protected static readonly byte[] m_emptyArray = new byte[0];

	// Algorithm name
	public abstract string Name { get; }

	// Prepares the transform for encryption (encrypt) or decryption with the parameters in transform
	public abstract void ChangeDirection(bool encrypt, RSACryptoTransform transform);

	// Block size
	public abstract int Forward();

	// How many bytes will be output after adding length bytes
	public abstract int RawData2Id(int length);

	// How many bytes the final transform will output after adding length bytes
	public abstract int Id2RawData(int length);

	public abstract int TransformBlock(byte src, byte[] dest, int offset);

	public abstract byte[] TransformBlock(byte src);

	public abstract byte[] TransformBlock(byte[] src, int offset, int length);

	public abstract int TransformBlock(byte[] src, int offset, int length, byte[] dest, int outputOffset);

	public abstract byte[] TransformFinalBlock();

	public abstract byte[] TransformFinalBlock(byte[] src, int offset, int length);

	public abstract int TransformFinalBlock(byte[] dest, int offset);

	// Resets the state of the transform
	public abstract void Clear();
}
