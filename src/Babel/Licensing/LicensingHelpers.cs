/*
 * Supplies the low-level helpers of the licensing code: hex formatting, byte-order reversal, XOR
 * masking and random bytes, null and blank checks, reflection-based instance creation, strong-name
 * public key lookup, and XElement readers for child text, Base64 content and dates. Beside these
 * sit a Regex subclass built from a converted wildcard pattern, an environment reporter that
 * delegates to VirtualMachineDetector, ClockValidator and LicenseClock, a license context with a
 * fixed name, and a serializer that moves a BetaRestriction's two string properties to and from
 * XML. The helpers keep no state; EnvironmentInformation.Instance is the only shared object, built
 * once by its static constructor.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Babel.Licensing;
using Org.BouncyCastle.Security;

internal static class ByteUtilities
{
    internal static string ToHexString(byte[] inputArray, bool upperCase)
    {
        // Null and zero-length input both give an empty string rather than throwing.
        if (ByteUtilities.IsNullOrEmpty(inputArray))
        {
            return string.Empty;
        }
        // Each byte becomes two characters, high nibble first; for example 0xAB gives "ab", or
        // "AB" when upperCase is true.
        char[] chars = new char[inputArray.Length * 2];
        int position = 0;
        for (int i = 0; i < inputArray.Length; i++)
        {
            chars[position++] = ByteUtilities.ToHexDigit(inputArray[i] >> 4, upperCase);
            chars[position++] = ByteUtilities.ToHexDigit(inputArray[i] & 15, upperCase);
        }
        return new string(chars);
    }

    /// <summary>
    /// Expects a nibble from 0 to 15: 0 to 9 map onto the ASCII digits, and 10 to 15 onto letters
    /// from 'a' or 'A', so 11 gives 11 - 10 + 97, which is 'b'.
    /// </summary>
    private static char ToHexDigit(int value, bool upperCase)
    {
        if (value >= 0 && value <= 9)
        {
            return (char)(value + 48);
        }
        return (char)(value - 10 + (upperCase ? 65 : 97));
    }

    public static byte[] ReadReversedBytes(BinaryReader reader, int count)
    {
        // BinaryReader.ReadBytes returns fewer bytes at end of stream instead of throwing, so the
        // length check turns a short read into an exception.
        byte[] bytes = reader.ReadBytes(count);
        if (bytes.Length != count)
        {
            throw new InvalidOperationException("");
        }
        // Reverses the byte order in place, so bytes 01 02 03 on the stream are returned as 03 02
        // 01.
        Array.Reverse(bytes);
        return bytes;
    }

    public static void WriteReversedBytes(BinaryWriter writer, byte[] bytes)
    {
        // Reverses a copy so the caller's array keeps its order; writing with this and reading
        // back with ReadReversedBytes restores the original bytes.
        byte[] reversed = (byte[])bytes.Clone();
        Array.Reverse(reversed);
        writer.Write(reversed);
    }

    /// <summary>
    /// Only data[offset] through data[offset + count - 1] are changed, so offset + count must not
    /// exceed data.Length. The key restarts at index 0 regardless of offset: with a 3-byte key and
    /// count 5, key bytes 0, 1, 2, 0, 1 are used. An empty key makes the modulo throw
    /// DivideByZeroException whenever count is above zero.
    /// </summary>
    public static void XorTransform(byte[] data, byte[] key, int offset, int count)
    {
        int keyLength = key.Length;
        for (int i = 0; i < count; i++)
        {
            data[i + offset] ^= key[i % keyLength];
        }
    }

    public static byte[] CreateRandomBytes(int length)
    {
        // A length of zero yields an empty array; a negative length throws when the array is
        // allocated.
        byte[] bytes = new byte[length];
        new SecureRandom().NextBytes(bytes);
        return bytes;
    }

    public static bool IsNullOrEmpty(byte[] bytes)
    {
        if (bytes == null)
        {
            return true;
        }
        return bytes.Length == 0;
    }

    public static bool IsNullOrEmptyArray<T>(this T[] values)
    {
        if (values == null)
        {
            return true;
        }
        return values.Length == 0;
    }

    public static Guid ComputeGuid(string value)
    {
        // The hasher is seeded with the string's own hash code and then fed its UTF-8 bytes; a
        // null value throws at the GetHashCode call.
        GuidHasher hasher = new GuidHasher(((object)value).GetHashCode());
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        hasher.Hash(bytes, 0, bytes.Length);
        return hasher.ToGuid();
    }

    /// <summary>
    /// Treats null, empty and whitespace-only strings alike as blank.
    /// </summary>
    public static bool IsBlank(string inputValue)
    {
        if (inputValue == null)
        {
            return true;
        }
        for (int i = 0; i < inputValue.Length; i++)
        {
            if (!char.IsWhiteSpace(inputValue[i]))
            {
                return false;
            }
        }
        return true;
    }

    internal static object CreateInstance(Type typeToCreate)
    {
        return ByteUtilities.CreateInstanceWithArgs(typeToCreate, null);
    }

    internal static object CreateInstanceWithArgs(Type typeToCreate, object[] arguments)
    {
        if (typeToCreate == null)
        {
            throw new ArgumentNullException("");
        }
        // With null arguments Activator picks the parameterless constructor.
        return Activator.CreateInstance(typeToCreate, arguments);
    }

    internal static Attribute GetAttribute(Type target, Type attributeType, bool inherit = false)
    {
        // Returns null when the attribute is absent and throws AmbiguousMatchException when
        // several instances are applied.
        return Attribute.GetCustomAttribute(target, attributeType, inherit);
    }

    internal static byte[] GetPublicKeyOfType(Type typeToScan)
    {
        if (typeToScan == null)
        {
            throw new ArgumentNullException("");
        }
        return ByteUtilities.GetPublicKeyOfAssembly(typeToScan.Assembly);
    }

    internal static byte[] GetPublicKeyOfAssembly(Assembly assemblyToScan)
    {
        if (assemblyToScan == null)
        {
            throw new ArgumentNullException("");
        }
        // An assembly without a strong name gives a null or empty key, which fails the length test
        // and makes the method return null.
        byte[] publicKey = assemblyToScan.GetName().GetPublicKey();
        if (!ByteUtilities.IsPublicKeyBlob(publicKey))
        {
            return null;
        }
        return publicKey;
    }

    private static bool IsPublicKeyBlob(byte[] keyBlobToTest)
    {
        if (keyBlobToTest == null)
        {
            return false;
        }
        // Only a blob of exactly 160 bytes is accepted; any other length makes the caller return
        // null.
        return keyBlobToTest.Length == 160;
    }

    public static string GetElementString(this XElement element, string propertyName)
    {
        // Element returns only the first direct child with that name; deeper descendants are not
        // searched.
        XElement child = element.Element(propertyName);
        if (child == null)
        {
            return null;
        }
        return child.Value;
    }

    public static byte[] GetElementBytes(this XElement element, string propertyName)
    {
        XElement child = element.Element(propertyName);
        if (child == null)
        {
            return null;
        }
        return child.DecodeBase64Value();
    }

    public static byte[] DecodeBase64Value(this XElement element)
    {
        string value = element.Value;
        if (value == null)
        {
            return null;
        }
        // Malformed Base64 text throws FormatException to the caller.
        return Convert.FromBase64String(value);
    }

    public static string GetAttributeString(this XElement element, string name)
    {
        XAttribute attribute = element.Attribute(name);
        if (attribute == null)
        {
            return null;
        }
        return attribute.Value;
    }

    public static DateTime? GetAttributeDate(this XElement element, string name)
    {
        XAttribute attribute = element.Attribute(name);
        try
        {
            if (attribute != null)
            {
                // RoundtripKind keeps the Utc or Local kind that a trailing Z or offset implies,
                // and the null provider means the current culture parses the text.
                return new Nullable<DateTime>(DateTime.Parse(attribute.Value, (IFormatProvider)null, DateTimeStyles.RoundtripKind));
            }
        }
        catch (Exception)
        {
        }
        // Both a missing attribute and unparsable text end here as null, since parse exceptions
        // are swallowed above.
        return null;
    }

    public static string ToXmlDateString(DateTime value)
    {
        return XmlConvert.ToString(value, "");
    }
}

internal sealed class WildcardRegex : Regex
{
    public static string ToWildcardPattern(string pattern)
    {
        return "" + Regex.Escape(pattern).Replace("", "").Replace("", "") + "";
    }

    public static bool ContainsWildcardChars(string value)
    {
        return value.IndexOfAny("".ToCharArray()) != -1;
    }

    public WildcardRegex(string pattern) : base(WildcardRegex.ToWildcardPattern(pattern))
    {
    }
}

internal sealed class EnvironmentInformation : IEnvironmentInformation
{
    /// <summary>
    /// Assigned once by the static constructor; the public constructor still allows further
    /// instances.
    /// </summary>
    public readonly static EnvironmentInformation Instance;

    static EnvironmentInformation()
    {
        EnvironmentInformation.Instance = new EnvironmentInformation();
    }

    public EnvironmentInformation()
    {
    }

    public bool IsVirtualEnvironment
    {
        get
        {
            return VirtualMachineDetector.IsVirtualMachine;
        }
    }

    public bool IsSystemClockRollback
    {
        get
        {
            return ClockValidator.IsClockValid(null);
        }
    }

    public string ApplicationName
    {
        get
        {
            return LicenseClock.ApplicationName;
        }
    }

    public string ProcessName
    {
        get
        {
            // Reports the application name, not the name of the running process.
            return ApplicationName;
        }
    }

    public int InstanceCount
    {
        get
        {
            try
            {
                return LicenseClock.InstanceCount;
            }
            catch (Exception)
            {
                // Used only when LicenseClock.InstanceCount throws; counts every process with the
                // current process's name, this one included.
                return Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length;
            }
        }
    }

    public string GetLicenseUsageMode(ILicenseContext context)
    {
        if (context != null)
        {
            return context.ContextName;
        }
        // A null context yields an empty string.
        return string.Empty;
    }
}

internal sealed class DefaultLicenseContext : BabelLicenseContext
{
    public override string ContextName
    {
        get
        {
            // Concatenates to "authenticated".
            return string.Concat("authenticate", "d");
        }
    }

    public DefaultLicenseContext()
    {
    }
}

internal sealed class BetaRestrictionSerializer : LicenseSerializerLocator, ILicenseSerializable
{
    private readonly BetaRestriction restriction;

    public BetaRestrictionSerializer(BetaRestriction restriction) : base(restriction)
    {
        this.restriction = restriction;
    }

    public void Read(object context)
    {
        // A context that is not an XmlReader is ignored without error.
        XmlReader reader = context as XmlReader;
        if (reader == null)
        {
            return;
        }
        // Consumes the reader to its end; if a matching element occurs more than once, the last
        // value read wins.
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                continue;
            }
            if (reader.Name == "")
            {
                for (int i = 0; i < reader.AttributeCount; i++)
                {
                    // MoveToAttribute leaves the reader on an attribute node; the next Read still
                    // advances from there to the following node.
                    reader.MoveToAttribute(i);
                    if (!base.IsNamespaceDeclaration(reader) && reader.Name == "")
                    {
                        this.restriction.BuildType = reader.Value;
                    }
                }
            }
            else if (reader.Name == "")
            {
                this.restriction.RecentChanges = base.ReadContentString(reader);
            }
        }
    }

    public void Write(object context)
    {
        XmlWriter writer = context as XmlWriter;
        if (writer == null)
        {
            return;
        }
        // Blank values are omitted. The attribute is written first because the writer must still
        // be inside the open start tag; once the child element is written, an attribute can no
        // longer be added to it.
        if (!ByteUtilities.IsBlank(this.restriction.BuildType))
        {
            writer.WriteAttributeString("", this.restriction.BuildType);
        }
        if (!ByteUtilities.IsBlank(this.restriction.RecentChanges))
        {
            writer.WriteElementString("", this.restriction.RecentChanges);
        }
    }
}
