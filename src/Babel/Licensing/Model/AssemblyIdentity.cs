/*
 * Models the assembly names a license lists, parses them from text, reads the assembly out of an
 * assembly-qualified type name, and compares strong name public key tokens. Parse fills an
 * AssemblyIdentity part by part, and ToString writes only the parts that are set, in a fixed
 * order. AssemblyInfoFactory finds where the assembly name starts and hands that text to Parse.
 * StrongNameKey reduces either a token or a whole public key to an eight-byte token before
 * comparing.
 */
using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The name of an assembly as a license lists it: "Name, Version=..., Culture=..., PublicKeyToken=...".
/// Parse and ToString/FullName round-trip.
/// </summary>
internal sealed class AssemblyIdentity
{
    /// <summary>
    /// These are the part keys. Parse matches them ignoring case, and ToString writes them in this
    /// order.
    /// </summary>
    private const string VersionKey = "Version";
    private const string CultureKey = "Culture";
    private const string PublicKeyTokenKey = "PublicKeyToken";
    private const string MaximumVersionKey = "MaximumVersion";
    private const string ProcessorArchitectureKey = "ProcessorArchitecture";

    public AssemblyIdentity()
    {
    }

    public AssemblyIdentity(string name)
    {
        Name = name;
    }

    public AssemblyIdentity(string name, string version)
    {
        Name = name;
        Version = version;
    }

    public string Name { get; set; }

    public string Version { get; set; }

    public string Culture { get; set; }

    public string PublicKeyToken { get; set; }

    /// <summary>The lowest version the license covers (the Version part).</summary>
    public string MinimumVersion
    {
        // There is no separate field: the lowest covered version is the Version part itself.
        get { return Version; }
    }

    public string MaximumVersion { get; set; }

    public string ProcessorArchitecture { get; set; }

    public string FullName
    {
        get { return ToString(); }
    }

    /// <summary>Parses an assembly name; a PublicKeyToken of "null" means none.</summary>
    public static AssemblyIdentity Parse(string fullName)
    {
        if (fullName == null)
            throw new ArgumentNullException("fullName");

        // The first comma-separated part is the name. For example, 'Lib, Version=1.0,
        // PublicKeyToken=null' gives Name Lib, Version 1.0 and no token, which ToString writes
        // back as 'Lib, Version=1.0'.
        string[] parts = fullName.Split(',');
        AssemblyIdentity identity = new AssemblyIdentity(parts[0].Trim());
        if (identity.Name.Length == 0)
            throw new FormatException("The assembly name is empty.");

        for (int i = 1; i < parts.Length; i++)
        {
            string part = parts[i].Trim();
            // Empty parts, such as those from a trailing comma, are skipped.
            if (part.Length == 0)
                continue;

            int eq = part.IndexOf('=');
            // A part needs a key before '='. Keys it does not know are ignored, and an empty value
            // is stored as null.
            if (eq <= 0)
                throw new FormatException("Invalid assembly name part '" + part + "'.");

            string key = part.Substring(0, eq).Trim();
            string value = part.Substring(eq + 1).Trim();
            if (value.Length == 0)
                value = null;

            if (Is(key, VersionKey))
                identity.Version = value;
            else if (Is(key, CultureKey))
                identity.Culture = value;
            else if (Is(key, PublicKeyTokenKey))
                identity.PublicKeyToken = Is(value, "null") ? null : value;
            else if (Is(key, MaximumVersionKey))
                identity.MaximumVersion = value;
            else if (Is(key, ProcessorArchitectureKey))
                identity.ProcessorArchitecture = value;
        }

        return identity;
    }

    public override string ToString()
    {
        StringBuilder sb = new StringBuilder(Name);
        Append(sb, VersionKey, Version);
        Append(sb, CultureKey, Culture);
        Append(sb, PublicKeyTokenKey, PublicKeyToken);
        Append(sb, MaximumVersionKey, MaximumVersion);
        Append(sb, ProcessorArchitectureKey, ProcessorArchitecture);
        return sb.ToString();
    }

    private static void Append(StringBuilder sb, string key, string value)
    {
        // Null or empty parts are left out, so an identity with only a name prints just the name.
        if (!string.IsNullOrEmpty(value))
            sb.Append(", ").Append(key).Append('=').Append(value);
    }

    private static bool Is(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>The assembly part of an assembly-qualified type name.</summary>
internal sealed class AssemblyInfo
{
    public AssemblyInfo(AssemblyIdentity identity)
    {
        Identity = identity;
    }

    public AssemblyIdentity Identity { get; private set; }
}

/// <summary>Reads the assembly of an assembly-qualified type name.</summary>
internal static class AssemblyInfoFactory
{
    /// <summary>Splits "Namespace.Type[[...]], Assembly, Version=..." after the type name (outside brackets).</summary>
    public static AssemblyInfo Create(string assemblyQualifiedName)
    {
        if (assemblyQualifiedName == null)
            throw new ArgumentNullException("assemblyQualifiedName");

        // Commas inside brackets belong to generic arguments. In 'List`1[[Int32, Core]], Lib,
        // Version=1.0' the first comma at depth zero comes after ]], so ' Lib, Version=1.0' is
        // parsed.
        int depth = 0;
        for (int i = 0; i < assemblyQualifiedName.Length; i++)
        {
            char c = assemblyQualifiedName[i];
            if (c == '[')
                depth++;
            else if (c == ']')
                depth--;
            else if (c == ',' && depth == 0)
                return new AssemblyInfo(AssemblyIdentity.Parse(assemblyQualifiedName.Substring(i + 1)));
        }

        // If there is no comma outside brackets, the name carries no assembly.
        throw new FormatException("'" + assemblyQualifiedName + "' names no assembly.");
    }
}

/// <summary>A strong name public key token, given as the token or as the whole public key (hex).</summary>
internal sealed class StrongNameKey
{
    private readonly byte[] token;

    private StrongNameKey(byte[] token)
    {
        this.token = token;
    }

    public static bool TryParse(string value, out StrongNameKey key)
    {
        key = null;
        byte[] bytes = FromHex(value);
        // Exactly 8 bytes is taken as the token itself, and anything longer as a public key that
        // is hashed down to a token. Fewer bytes, or text that is not hex, fails.
        if (bytes == null || bytes.Length < 8)
            return false;

        key = new StrongNameKey(bytes.Length == 8 ? bytes : ComputeToken(bytes));
        return true;
    }

    /// <summary>True when the given token (or public key) has the same token.</summary>
    public bool Matches(string publicKeyToken)
    {
        StrongNameKey other;
        if (!TryParse(publicKeyToken, out other))
            return false;

        // Both tokens are always 8 bytes, since TryParse only stores 8-byte arrays. The given
        // value may be a token or a whole key.
        for (int i = 0; i < token.Length; i++)
        {
            if (token[i] != other.token[i])
                return false;
        }
        return true;
    }

    /// <summary>The token is the last 8 bytes of the key's SHA-1 hash, reversed.</summary>
    private static byte[] ComputeToken(byte[] publicKey)
    {
        byte[] hash;
        using (SHA1 sha = SHA1.Create())
            hash = sha.ComputeHash(publicKey);

        byte[] result = new byte[8];
        // For the 20-byte SHA-1 hash, result[0] is hash[19] and result[7] is hash[12].
        for (int i = 0; i < 8; i++)
            result[i] = hash[hash.Length - 1 - i];
        return result;
    }

    private static byte[] FromHex(string value)
    {
        // Null, empty or odd-length text gives null. Uri.FromHex reads both cases, so 'AB' and
        // 'ab' both give 0xAB.
        if (value == null || value.Length == 0 || value.Length % 2 != 0)
            return null;

        byte[] bytes = new byte[value.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            if (!Uri.IsHexDigit(value[2 * i]) || !Uri.IsHexDigit(value[2 * i + 1]))
                return null;
            bytes[i] = (byte)(Uri.FromHex(value[2 * i]) * 16 + Uri.FromHex(value[2 * i + 1]));
        }
        return bytes;
    }
}
