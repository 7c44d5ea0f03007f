// Data or buffer length error in a transform
internal class TransformException : CipherException {
	public TransformException(string message) : base(message) {
	}
}
