using System.Security.Cryptography;

// Случайный вектор инициализации из криптографического генератора
internal sealed class DefaultIvProvider : IIvProvider {
	public byte[] CreateIv(int size) {
		byte[] iv = new byte[size];
		using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
			rng.GetBytes(iv);
		}
		return iv;
	}
}
