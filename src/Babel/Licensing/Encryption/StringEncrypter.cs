/*
 * Extension methods that encrypt a string to Base64 text, or decrypt it back, with a password.
 * Each call hashes the password bytes with a new GuidHasher seeded with 0 and passes its Digest as
 * the key to one shared TextCipher. Decrypt recovers the text only when given the same password
 * bytes that Encrypt used.
 */
using System;
using System.Text;
namespace Babel.Licensing
{
    public static class StringEncrypter
    {
        private static TextCipher cipher = new TextCipher();

        public static string Encrypt(this string self, string password)
        {
            if (password == null) throw new ArgumentNullException("password");
            // A fresh hasher per call keeps the key dependent only on this password.
            var hasher = new GuidHasher(0);
            // The byte count equals the encoded array's length, so every password byte is hashed.
            hasher.Hash(Encoding.UTF8.GetBytes(password), 0, Encoding.UTF8.GetByteCount(password));

            return cipher.EncryptToBase64(self, hasher.Digest);
        }
        public static string Encrypt(this string self, byte[] password)
        {
            if (password == null) throw new ArgumentNullException("password");
            var hasher = new GuidHasher(0);
            hasher.Hash(password, 0, password.Length);

            return cipher.EncryptToBase64(self, hasher.Digest);
        }

        public static string Decrypt(this string self, string password)
        {
            if (password == null) throw new ArgumentNullException("password");
            var hasher = new GuidHasher(0);
            hasher.Hash(Encoding.UTF8.GetBytes(password), 0, Encoding.UTF8.GetByteCount(password));

            return cipher.DecryptFromBase64(self, hasher.Digest);
        }
        /// <summary>
        /// For an array holding a string's UTF-8 bytes, this derives the same key as the string
        /// overload.
        /// </summary>
        public static string Decrypt(this string self, byte[] password)
        {
            if (password == null) throw new ArgumentNullException("password");
            var hasher = new GuidHasher(0);
            hasher.Hash(password, 0, password.Length);

            return cipher.DecryptFromBase64(self, hasher.Digest);
        }
    }
}
