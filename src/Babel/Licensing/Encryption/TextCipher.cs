using System;

internal sealed class TextCipher {
	private readonly IKeyProvider keyProvider;
	private readonly System.Text.Encoding encoding;
	private IIvProvider ivProvider;
	private CipherTransform transform;

	public TextCipher() {
		keyProvider = new DefaultKeyProvider();
		encoding = System.Text.Encoding.UTF8;
		ivProvider = new DefaultIvProvider();
	}

	public string EncryptToBase64(string s, Byte[] key) {
		Byte[] cipherBytes = this.Process(true, encoding.GetBytes(s), key);
		return Convert.ToBase64String(cipherBytes);
	}

	public String DecryptFromBase64(String s, byte[] key) {
		Byte[] plainBytes = this.Process(false, Convert.FromBase64String(s), key);
		return encoding.GetString(plainBytes, 0, plainBytes.Length);
	}

	private byte[] Process(bool encrypt, Byte[] input, byte[] key) {
		Byte[] returnValue = null;

		try {
			if(ivProvider != null) {
				transform = new CipherTransform(keyProvider, ivProvider);
			}
			else {
				transform = new CipherTransform(keyProvider);
			}

			transform.Init(encrypt, new DataChunk(key));
			returnValue = transform.DoFinal(input);
		}
		catch(CipherException ex) {
			throw new InvalidOperationException(ex.Message);
		}

		return returnValue;
	}
}
