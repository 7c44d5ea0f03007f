/*
 * Matches each of the toolkit's restriction classes to a serializer that reads the restriction's
 * own data from an XmlReader and writes it to an XmlWriter; shared reading helpers live in the
 * base class. GetSerializer tests the restriction's runtime type and returns a serializer bound to
 * that same restriction object, or null. Each Read goes through the reader's remaining nodes until
 * the reader ends and fills the bound restriction from attributes and element text. Each Write
 * adds attributes before any element, so it has to run while the writer is still on the
 * restriction's open start tag.
 */
using System;
using System.Text;
using System.Xml;
using Babel.Licensing;

/// <summary>
/// Base of the XML serializers of the toolkit's restrictions, and the place that finds the serializer of a restriction.
/// </summary>
internal abstract class LicenseSerializerLocator
{
    /// <summary>
    /// This constructor only rejects null; each derived serializer keeps its own reference to the
    /// restriction.
    /// </summary>
    protected LicenseSerializerLocator(Restriction restriction)
    {
        if (restriction == null)
            throw new ArgumentNullException("restriction");
    }

    /// <summary>Returns the serializer of one of the toolkit's restrictions, or null.</summary>
    public static ILicenseSerializable GetSerializer(Restriction restriction)
    {
        // The first matching type test wins, so a class deriving from one tested earlier gets the
        // earlier serializer.
        if (restriction is TrialRestriction)
            return new TrialRestrictionSerializer((TrialRestriction)restriction);
        if (restriction is UsageRestriction)
            return new UsageRestrictionSerializer((UsageRestriction)restriction);
        if (restriction is BetaRestriction)
            return new BetaRestrictionSerializer((BetaRestriction)restriction);
        if (restriction is HardwareRestriction)
            return new HardwareRestrictionSerializer((HardwareRestriction)restriction);
        if (restriction is DomainRestriction)
            return new DomainRestrictionSerializer((DomainRestriction)restriction);
        return null;
    }

    /// <summary>True for an xmlns declaration.</summary>
    protected bool IsNamespaceDeclaration(XmlReader reader)
    {
        // Matches a prefixed declaration such as xmlns:x and also the default declaration xmlns,
        // which has no prefix.
        return reader.Prefix == "xmlns" || (reader.Prefix.Length == 0 && reader.LocalName == "xmlns");
    }

    /// <summary>True for the attributes every restriction element carries (type, id, expire date, xmlns).</summary>
    protected bool IsReservedAttribute(XmlReader reader)
    {
        if (IsNamespaceDeclaration(reader))
            return true;
        // Any attribute in this namespace is reserved, whatever its local name.
        if (reader.NamespaceURI == StringDecoder.czp("", 62878))
            return true;
        // Apart from that namespace, only two unqualified local names are reserved; the same names
        // in another namespace are not.
        return reader.NamespaceURI.Length == 0 &&
               (reader.LocalName == StringDecoder.czp("", 60006) || reader.LocalName == StringDecoder.czp("", 61679));
    }

    /// <summary>Reads the text of the current element and leaves the reader on its end (so the caller's Read loop goes on).</summary>
    protected string ReadContentString(XmlReader reader)
    {
        // On a non-element node or a self-closing element the reader does not move, so an empty
        // element yields empty text.
        if (reader.NodeType != XmlNodeType.Element || reader.IsEmptyElement)
            return string.Empty;

        // The element's own end tag is at this depth, while the end tags of nested children are
        // deeper and do not stop the loop.
        int depth = reader.Depth;
        StringBuilder text = new StringBuilder();
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth)
                break;
            // Text inside nested child elements is appended as well, but comments and processing
            // instructions are dropped.
            if (reader.NodeType == XmlNodeType.Text || reader.NodeType == XmlNodeType.CDATA ||
                reader.NodeType == XmlNodeType.Whitespace || reader.NodeType == XmlNodeType.SignificantWhitespace)
                text.Append(reader.Value);
        }
        return text.ToString();
    }

    /// <summary>Reads a multi-line text (terms, process list) with the platform's line breaks, which XML turned into '\n'.</summary>
    protected string GetTerms(XmlReader reader)
    {
        // Turning \r\n into \n first keeps the next step from producing \r\r\n. On Windows,
        // 'a\r\nb' becomes 'a\nb' and then 'a\r\nb' again.
        string text = ReadContentString(reader).Replace("\r\n", "\n");
        return Environment.NewLine == "\n" ? text : text.Replace("\n", Environment.NewLine);
    }
}

/// <summary>Reads and writes the hardware key and data of a <see cref="HardwareRestriction"/>.</summary>
internal sealed class HardwareRestrictionSerializer : LicenseSerializerLocator, ILicenseSerializable
{
    private const string HardwareKeyName = "HardwareKey";

    private readonly HardwareRestriction restriction;

    public HardwareRestrictionSerializer(HardwareRestriction restriction) : base(restriction)
    {
        this.restriction = restriction;
    }

    public void Read(object context)
    {
        XmlReader reader = context as XmlReader;
        if (reader == null)
            return;

        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
                continue;
            // MoveToAttribute leaves the reader on the attribute node, and the loop's next Read
            // continues from there.
            if (reader.Name == StringDecoder.czp("", 61671))
            {
                if (reader.MoveToAttribute(HardwareKeyName))
                    restriction.HardwareKey = reader.Value;
            }
            else if (reader.Name == StringDecoder.czp("", 58585))
            {
                // The content must be Base64: an invalid string throws FormatException, and an
                // empty element gives an empty array.
                restriction.Data = Convert.FromBase64String(ReadContentString(reader));
            }
        }
    }

    public void Write(object context)
    {
        XmlWriter writer = context as XmlWriter;
        if (writer == null)
            return;

        // A null key writes no attribute, so reading it back leaves HardwareKey as it was.
        if (restriction.HardwareKey != null)
            writer.WriteAttributeString(HardwareKeyName, restriction.HardwareKey);
        // The data element comes after the attribute because XmlWriter accepts attributes only
        // before child content.
        if (!ByteUtilities.IsNullOrEmpty(restriction.Data))
            writer.WriteElementString(StringDecoder.czp("", 58585), Convert.ToBase64String(restriction.Data));
    }
}

/// <summary>Reads and writes the domain and role of a <see cref="DomainRestriction"/>.</summary>
internal sealed class DomainRestrictionSerializer : LicenseSerializerLocator, ILicenseSerializable
{
    private const string DomainName = "Domain";
    private const string RoleName = "Role";

    private readonly DomainRestriction restriction;

    public DomainRestrictionSerializer(DomainRestriction restriction) : base(restriction)
    {
        this.restriction = restriction;
    }

    public void Read(object context)
    {
        XmlReader reader = context as XmlReader;
        if (reader == null)
            return;

        while (reader.Read())
        {
            // Only elements with this one name are inspected. Both attributes are optional, and a
            // missing one leaves its property unchanged.
            if (reader.NodeType != XmlNodeType.Element || reader.Name != StringDecoder.czp("", 61671))
                continue;
            if (reader.MoveToAttribute(DomainName))
                restriction.Domain = reader.Value;
            if (reader.MoveToAttribute(RoleName))
                restriction.Role = reader.Value;
        }
    }

    public void Write(object context)
    {
        XmlWriter writer = context as XmlWriter;
        if (writer == null)
            return;

        if (restriction.Domain != null)
            writer.WriteAttributeString(DomainName, restriction.Domain);
        if (restriction.Role != null)
            writer.WriteAttributeString(RoleName, restriction.Role);
    }
}
