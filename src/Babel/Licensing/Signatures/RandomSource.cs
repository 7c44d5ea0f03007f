using Org.BouncyCastle.Security;

namespace Babel.Licensing
{
    /// <summary>The toolkit's cryptographically strong random number source.</summary>
    internal sealed class RandomSource : SecureRandom
    {
    }
}
