// Источник вектора инициализации для каждого шифруемого сообщения
internal interface IIvProvider {
	// Новый вектор инициализации длиной size байт
	byte[] CreateIv(int size);
}
