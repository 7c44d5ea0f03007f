// Блочный шифр, настроенный ключом: преобразует по одному блоку
internal interface IKeyProvider {
	// Название алгоритма
	string EncryptionMethod { get; }

	// Может ли шифр преобразовать неполный блок
	bool CanTransformPartialBlock { get; }

	// Настраивает шифр на шифрование (encrypt) или расшифровку с параметрами transform
	void ChangeDirection(bool encrypt, RSACryptoTransform transform);

	// Размер блока
	int Forward();

	// Преобразует один блок из src в dest. Возвращает количество записанных байт
	int TransformBlock(byte[] src, int offset, byte[] dest, int outputOffset);

	// Возвращает шифр к началу цепочки
	void Clear();
}
