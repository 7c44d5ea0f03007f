/// <summary>
/// Stands in for the routine that holds the code's hidden strings. It decodes nothing: each of its
/// three call forms returns the same fixed placeholder, whatever its arguments.
/// </summary>
internal static class StringDecoder
{
    private const string Placeholder = "(hidden string)";

    /// <summary>
    /// None of the three forms reads its arguments; each returns the same placeholder, so different
    /// inputs give equal results.
    /// </summary>
    internal static string czp(string encoded, int id)
    {
        return Placeholder;
    }

    internal static string Decode(string encoded, int id)
    {
        return Placeholder;
    }

    internal static string DecryptString(string encoded, int id)
    {
        return Placeholder;
    }
}
