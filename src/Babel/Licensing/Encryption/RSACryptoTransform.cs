// Parameters that set up a transform (key, initialisation vector, ...)
internal abstract class RSACryptoTransform {
}
