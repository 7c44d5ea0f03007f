using System;
using System.Text;
using Org.BouncyCastle.Security;

namespace Babel.Licensing
{
    /// <summary>
    /// Generate unique IDs in standard formats.
    /// </summary>
    public sealed class IdGenerator
    {
        private string _prefix;
        private int _length;
        private SecureRandom _rng;
        private IdFormat _format;

        /// <summary>
        /// Gets or sets the prefix for the ID.
        /// </summary>
        /// <value>The prefix.</value>
        public string Prefix
        {
            get { return _prefix; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                _prefix = value;
            }
        }

        /// <summary>
        /// Gets or sets the length of the ID in characters, prefix included.
        /// </summary>
        /// <value>The length.</value>
        public int Length
        {
            get { return _length; }
            set
            {
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("value", "Expecting a positive integer");

                _length = value;
            }
        }

        /// <summary>
        /// Gets or sets the format of the Random ID.
        /// </summary>
        /// <value>The format.</value>
        public IdFormat Format
        {
            get { return _format; }
            set { _format = value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IdGenerator"/> class.
        /// </summary>
        /// <param name="prefix">The prefix.</param>
        /// <param name="length">The length.</param>
        public IdGenerator(string prefix, int length)
        {
            if (prefix == null)
                throw new ArgumentNullException("prefix");

            if (length <= 0)
                throw new ArgumentOutOfRangeException("length");

            Prefix = prefix;
            Length = length;
            _rng = new SecureRandom();
            _format = IdFormat.Hex;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IdGenerator"/> class.
        /// </summary>
        /// <param name="prefix">The prefix.</param>
        public IdGenerator(string prefix)
            : this(prefix, 8)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IdGenerator"/> class.
        /// </summary>
        public IdGenerator()
            : this("ID")
        {
        }

        /// <summary>
        /// Create an Id with the specified prefix and length.
        /// </summary>
        /// <param name="prefix">Prepended string in Id.</param>
        /// <param name="length">Length of the Id, prefix included.</param>
        /// <returns>an Id with the specified prefix and length</returns>
        public static string Create(string prefix, int length)
        {
            // This uses a throwaway generator, so IDs made here are always in Hex format.
            return new IdGenerator(prefix, length).CreateId();
        }

        /// <summary>
        /// Creates a new Id.
        /// </summary>
        /// <returns>a new Id</returns>
        public string CreateId()
        {
            StringBuilder builder = new StringBuilder();
            // Half the length plus one byte always gives enough hex characters. For example,
            // length 8 takes 5 bytes, which give 10 hex characters, and the result is cut to 8
            // below.
            byte[] randomBytes = new byte[_length / 2 + 1];
            builder.Append(_prefix);
            _rng.NextBytes(randomBytes);

            switch (_format)
            {
                case IdFormat.Hex:
                    builder.Append(IdHexString(randomBytes));
                    break;

                case IdFormat.Decimal:
                    builder.Append(IdDecimalString(randomBytes));
                    break;

                case IdFormat.Base32:
                    Base32Encoding base32 = new Base32Encoding();
                    builder.Append(base32.Encode(randomBytes));
                    break;

                default:
                    throw new NotSupportedException();
            }

            // The prefix counts toward Length, so with prefix "ID" and length 8 only 6 random
            // characters remain. A prefix of Length or more characters leaves no random part at
            // all.
            return builder.ToString(0, _length);
        }

        /// <summary>
        /// Gets a hex string from the random number generator.
        /// </summary>
        /// <param name="bytes">The random bytes.</param>
        /// <returns>a string with a hex representation of the bytes</returns>
        private static string IdHexString(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                // X2 writes exactly two uppercase hex digits per byte, e.g. 10 becomes "0A".
                builder.AppendFormat("{0:X2}", bytes[i]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Gets a decimal string from the random number generator.
        /// </summary>
        /// <param name="bytes">The random bytes.</param>
        /// <returns>a string with a decimal representation of the bytes</returns>
        private static string IdDecimalString(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                // D2 only pads to two digits, so the digit count per byte varies: 7 gives "07" but
                // 200 gives "200".
                builder.AppendFormat("{0:D2}", bytes[i]);
            }

            return builder.ToString();
        }
    }
}
