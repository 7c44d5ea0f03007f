using System.Collections.Generic;

/// <summary>
/// The toolkit's string table: one text for each number. The three call forms of the
/// toolkit's files read the same table; their first argument is not used.
/// </summary>
internal static class StringDecoder
{
    private static readonly Dictionary<int, string> strings = new Dictionary<int, string>
    {
        // license XML: SignedLicenseDocument, XmlLicenseManager and the restriction serializers

        // string licenses: LicenseLoader, BitWriter and StreamBinaryReader

        // machine services: TrialStateStore, SharedValue and BufferedTransform
    };

    internal static string czp(string encoded, int id)
    {
        return Get(id);
    }

    internal static string Decode(string encoded, int id)
    {
        return Get(id);
    }

    internal static string DecryptString(string encoded, int id)
    {
        return Get(id);
    }

    private static string Get(int id)
    {
        string text;
        if (!strings.TryGetValue(id, out text))
            throw new KeyNotFoundException("No string is registered for " + id + ".");
        return text;
    }
}
