// Ошибка длины данных или буфера при преобразовании
internal class TransformException : CipherException {
	public TransformException(string message) : base(message) {
	}
}
