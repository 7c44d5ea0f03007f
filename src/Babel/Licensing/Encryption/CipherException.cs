using System;

// Encryption or decryption error
internal class CipherException : Exception {
	public CipherException(string message) : base(message) {
	}
}
