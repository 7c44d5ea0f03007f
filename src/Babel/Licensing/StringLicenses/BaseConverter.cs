/// <summary>
/// Converts integers to and from text in a positional number system whose digits are the alphabet's
/// characters, with the alphabet length as radix. Encoding prepends the lowest digit repeatedly;
/// decoding multiplies and adds left to right, failing on unknown characters or overflow.
/// </summary>
internal static class BaseConverter
{
    /// <summary>
    /// The cast sign-extends a negative int, so -1 encodes as ulong.MaxValue.
    /// </summary>
    public static string EncodeInt(int value, string alphabet) => EncodeUlong((ulong)value, alphabet);
    public static string EncodeUlong(ulong value, string alphabet)
    {
        ulong radix = (ulong)alphabet.Length;
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        // At least one pass, so zero yields the first alphabet character. With "0123456789" and
        // 42: digit 2 gives "2", value 4; digit 4 gives "42", value 0, stop.
        while (true)
        {
            ulong digit = value % radix;
            builder.Insert(0, alphabet[(int)digit].ToString());
            value = (value - digit) / radix;
            if (value == 0) { break; }
        }
        return builder.ToString();
    }
    public static bool TryDecodeInt(string text, string alphabet, out int result) { result = 0; if (TryDecodeUlong(text, alphabet, out ulong decoded)) { result = (int)decoded; return true; } return false; }
    public static bool TryDecodeUlong(string text, string alphabet, out ulong result)
    {
        result = 0; int index = 0;
        ulong radix = (ulong)alphabet.Length;
        while (index < text.Length)
        {
            int digit = alphabet.IndexOf(text[index]);
            if (digit < 0) { return false; }
            // Overflow past ulong.MaxValue returns false rather than wrapping.
            try { checked { result *= radix; result += (uint)digit; } }
            catch (System.OverflowException) { return false; }
            index++;
        }
        // Empty text succeeds with result 0.
        return true;
    }
}
