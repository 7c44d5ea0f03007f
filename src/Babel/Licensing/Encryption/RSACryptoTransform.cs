// Параметры, которыми настраивается преобразование (ключ, вектор инициализации, ...)
internal abstract class RSACryptoTransform {
}
