// Source of an initialisation vector for each message to encrypt
internal interface IIvProvider {
	// A new initialisation vector of size bytes
	byte[] CreateIv(int size);
}
