using System;
using System.Text;

namespace Babel.Licensing
{
    /// <summary>
    /// Public methods to help in working with License Keys.
    /// </summary>
    public static class KeyHelpers
    {
        /// <summary>
        /// Converts a unreadable key into a grouped, readable key format.
        /// </summary>
        /// <param name="key">The key to convert.</param>
        /// <param name="tokenSize">Size of each group (4 would give 4444-4444-4444, 8 would give 88888888-88888888).</param>
        /// <returns>a readable format of the key</returns>
        /// <exception cref="ArgumentNullException"/>
        /// <exception cref="ArgumentOutOfRangeException"/>
        public static string ToReadableKey(string key, int tokenSize)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            if (tokenSize <= 0)
                throw new ArgumentOutOfRangeException("tokenSize", "Token size must be a positive integer");

            // strip our separators first
            // it's not an error if there aren't any existing separators, 
            // so just keep going
            key = string.Join(string.Empty, key.Split('-'));

            // if the key is already readable, then return it directly
            // account for scenarios where a group separator (dash) is not
            // required to be present (when the total length is a multiple of
            // the token size)
            if (key.Length <= tokenSize)
                return key;

            StringBuilder sb = new StringBuilder();
            int pos = 0;
            int total = key.Length;

            while (pos < total)
            {
                // separator
                if (pos != 0)
                {
                    sb.Append('-');
                }

                // the token
                if (pos + tokenSize < total)
                {
                    sb.Append(key.Substring(pos, tokenSize));
                }
                else // final piece
                {
                    sb.Append(key.Substring(pos, total - pos));
                }

                pos += tokenSize;
            }

            return sb.ToString();
        }
    }
}
