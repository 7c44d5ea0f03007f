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
        { 62878, "http://www.zalrefen.com/schemas/license/version1" },
        { 58387, "License" },
        { 60006, "Id" },
        { 60895, "Type" },
        { 58621, "IssueDate" },
        { 61679, "ExpireDate" },
        { 58835, "SupportExpireDate" },
        { 57768, "Licensee" },
        { 61139, "Name" },
        { 57485, "Company" },
        { 62086, "Url" },
        { 60987, "ContactInfo" },
        { 58585, "Data" },
        { 60415, "Product" },
        { 61638, "Version" },
        { 63530, "Copyright" },
        { 60278, "Description" },
        { 61602, "Assembly" },
        { 61234, "Culture" },
        { 58719, "PublicKeyToken" },
        { 59042, "Components" },
        { 59055, "Restrictions" },
        { 61671, "Restriction" },
        { 62880, "Fields" },
        { 57486, "Features" },
        { 63697, "Key" },
        { 58309, "Signature" },
        { 62445, "Algorithm" },
        { 58145, "SignatureValue" },
        { 59739, "ExpireDays" },
        { 58061, "RunInstances" },
        { 58174, "RunCount" },
        { 62868, "RunTime" },
        { 58382, "Terms" },
        { 58265, "Usage" },
        { 59116, "CanRunInVirtualEnvironment" },
        { 57739, "RunInVirtualEnvironment" },
        { 57376, "ProcessList" },
        { 60130, "factory" },
        { 59977, "text" },
        { 63308, "A license field has no name." },
        { 62479, "A license feature has no name." },
        { 61553, "The license signature names no algorithm." },
        { 58687, "The restriction \"{0}\" could not be created." },
        { 61813, "The signature algorithm \"{0}\" is not supported." },

        // string licenses: LicenseLoader, BitWriter and StreamBinaryReader
        { 57591, "Runtime" },
        { 57668, "Designtime" },
        { 58543, "encoding" },
        { 58868, "Unable to read beyond the end of the stream." },
        { 59190, "stream" },
        { 61049, "bytes" },
        { 63084, "bits" },

        // machine services: TrialStateStore, SharedValue and BufferedTransform
        { 58029, "name" },
        { 59298, "{0}.dat" },
        { 60045, "*.dat" },
        { 62872, "_Mutex" },
        { 63489, "The cipher cannot transform a partial block" },
        { 59833, "Destination Buffer is too small" },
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
