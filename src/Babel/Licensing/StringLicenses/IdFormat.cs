namespace Babel.Licensing
{
    /// <summary>
    ///   The character sets an <see cref="IdGenerator" /> writes the random part of an id in.
    /// </summary>
    public enum IdFormat
    {
        /// <summary>Hexadecimal digits.</summary>
        Hex,

        /// <summary>Decimal digits.</summary>
        Decimal,

        /// <summary>Base32 letters and digits.</summary>
        Base32
    }
}
