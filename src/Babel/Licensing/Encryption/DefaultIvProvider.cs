using System.Security.Cryptography;

// Random initialisation vector from a cryptographic generator
internal sealed class DefaultIvProvider : IIvProvider {
	public byte[] CreateIv(int size) {
		byte[] iv = new byte[size];
		// A new generator per call, giving size random bytes.
		using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
			rng.GetBytes(iv);
		}
		return iv;
	}
}
