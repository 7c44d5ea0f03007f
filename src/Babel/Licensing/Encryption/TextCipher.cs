/*
 * Encrypts and decrypts text with AES in CBC mode through BouncyCastle, encoding strings as UTF-8
 * and ciphertext as Base64. Both public methods delegate to Process, which builds a new
 * CipherTransform on every call, overwriting the transform field, initialises it with the
 * direction and key, and runs DoFinal over the whole input.
 */
using System;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

internal sealed class TextCipher {
	private readonly IBlockCipher cipher;
	private readonly System.Text.Encoding encoding;
	private IIvProvider ivProvider;
	private CipherTransform transform;

	public TextCipher() {
		cipher = new CbcBlockCipher(new AesEngine());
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
				transform = new CipherTransform(cipher, ivProvider);
			}
			else {
				transform = new CipherTransform(cipher);
			}

			transform.Init(encrypt, new KeyParameter(key));
			returnValue = transform.DoFinal(input);
		}
		catch(CryptoException ex) {
			throw new InvalidOperationException(ex.Message);
		}

		return returnValue;
	}
}
