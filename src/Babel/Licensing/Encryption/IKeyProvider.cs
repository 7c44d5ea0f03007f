// Block cipher set up with a key: transforms one block at a time
internal interface IKeyProvider {
	// Algorithm name
	string EncryptionMethod { get; }

	// Whether the cipher can transform a partial block
	bool CanTransformPartialBlock { get; }

	// Sets the cipher up for encryption (encrypt) or decryption with the parameters in transform
	void ChangeDirection(bool encrypt, RSACryptoTransform transform);

	// Block size
	int Forward();

	// Transforms one block from src into dest. Returns the number of bytes written
	int TransformBlock(byte[] src, int offset, byte[] dest, int outputOffset);

	// Returns the cipher to the start of the chain
	void Clear();
}
