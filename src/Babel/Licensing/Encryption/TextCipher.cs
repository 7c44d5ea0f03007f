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

	public string EncryptToBase64(string s, Byte[] data) {
		Byte[] chifer = this.Process(true, encoding.GetBytes(s), data);
		return Convert.ToBase64String(chifer);
	}

	public String DecryptFromBase64(String s, byte[] data) {
		Byte[] property = this.Process(false, Convert.FromBase64String(s), data);
		return encoding.GetString(property, 0, property.Length);
	}

	private byte[] Process(bool encrypt, Byte[] value, byte[] data) {
		Byte[] returnValue = null;

		try {
			if(ivProvider != null) {
				transform = new CipherTransform(keyProvider, ivProvider);
			}
			else {
				transform = new CipherTransform(keyProvider);
			}

			transform.Init(encrypt, new DataChunk(data));
			returnValue = transform.DoFinal(value);
		}
		catch(CipherException ex) {
			throw new InvalidOperationException(ex.Message);
		}

		return returnValue;
	}
}
