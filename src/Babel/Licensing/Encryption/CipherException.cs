using System;

// Ошибка шифрования или расшифровки
internal class CipherException : Exception {
	public CipherException(string message) : base(message) {
	}
}
