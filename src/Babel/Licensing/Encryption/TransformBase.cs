using System;

// Базовое потоковое преобразование: байты подаются порциями, остаток выдается финальным преобразованием
internal abstract class TransformBase {
	protected static readonly byte[] m_emptyArray = new byte[0];

	// Название алгоритма
	public abstract string Name { get; }

	// Готовит преобразование к шифрованию (encrypt) или расшифровке с параметрами transform
	public abstract void ChangeDirection(bool encrypt, RSACryptoTransform transform);

	// Размер блока
	public abstract int Forward();

	// Сколько байт будет выдано после добавления rawdataIdx байт
	public abstract int RawData2Id(int rawdataIdx);

	// Сколько байт будет выдано финальным преобразованием после добавления nodeIdx байт
	public abstract int Id2RawData(int nodeIdx);

	public abstract int TransformBlock(byte src, byte[] dest, int offset);

	public abstract byte[] TransformBlock(byte src);

	public abstract byte[] TransformBlock(byte[] src, int offset, int length);

	public abstract int TransformBlock(byte[] src, int offset, int length, byte[] dest, int outputOffset);

	public abstract byte[] TransformFinalBlock();

	public abstract byte[] TransformFinalBlock(byte[] src, int offset, int length);

	public abstract int TransformFinalBlock(byte[] dest, int offset);

	// Сбрасывает состояние преобразования
	public abstract void Clear();
}
