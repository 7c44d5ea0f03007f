/// <summary>
/// Turns license XML text into a list of license objects and an optional signature. Load parses the
/// text, and ParseLicenses clears the shared list and refills it with one XmlLicense per matching
/// element found at any depth. Each license gets its attributes, dates, licensee, product and child
/// collections, and restrictions come from the injected factory. The code then looks for a
/// signature element under the root. If that element's namespace equals
/// XmlDigitalSignature.DefaultAlgorithmName, the whole document is verified as XML-DSig; otherwise
/// the factory creates a named signature provider that reads its own settings. Document is set only
/// after all parsing has succeeded.
/// </summary>
internal sealed class SignedLicenseDocument : ILicenseSource {
private Babel.Licensing.ISignatureProvider signatureProvider;
private IBoundFactory factory;
private System.Collections.Generic.List<Babel.Licensing.ILicense> licenses;
private byte[] signatureValue;
private System.Xml.Linq.XDocument document;
public Babel.Licensing.ISignatureProvider SignatureProvider {
get => signatureProvider;
}
public byte[] SignatureValue {
get => signatureValue;
}
public System.Xml.Linq.XDocument Document {
get => document;
}
public SignedLicenseDocument(IBoundFactory e) {
if(e == null)throw new System.ArgumentNullException(StringDecoder.czp("",60130));
licenses = new System.Collections.Generic.List<Babel.Licensing.ILicense>();
factory = e;
}
public System.Collections.Generic.IList<Babel.Licensing.ILicense> LicenseList {
get => licenses;
}
System.Collections.Generic.IEnumerable<Babel.Licensing.ILicense> ILicenseSource.Licenses {
get => licenses;
}
public void Load(string e) {
if(e == null)throw new System.ArgumentNullException(StringDecoder.czp("",59977));
try {
// Document and licenses are written only after this parse succeeds. If a later step throws, the
// list may still hold the licenses read before the failure, and Document keeps its previous value.
System.Xml.Linq.XDocument o = System.Xml.Linq.XDocument.Parse(e,System.Xml.Linq.LoadOptions.None);
ParseLicenses(o,e);
document = o;
}
catch (System.Exception p) {
// A BabelLicenseException passes through unchanged, so its specific status survives. Every other
// exception is wrapped as BadLicenseFormat, for example an XmlException, a missing field or
// feature name, or bad Base64 in a signature value.
if(p is Babel.Licensing.BabelLicenseException)throw;
throw LicenseErrors.BadLicenseFormat.ToException(p);
}
}
private void ParseLicenses(System.Xml.Linq.XDocument e,string o) {
licenses.Clear();
// Descendants also finds nested license elements, and they are added in document order.
foreach(System.Xml.Linq.XElement t in e.Descendants(StringDecoder.czp("",58387))) {
Babel.Licensing.XmlLicense x = ReadLicense(t,o);
licenses.Add(x);
}
System.Xml.Linq.XElement p = FindSignature(e.Root);
if(p == null)return;
// The signature element's namespace picks the path. The XML-DSig path needs the whole document,
// while the other path reads only the signature element.
if(p.Name.NamespaceName == Babel.Licensing.XmlDigitalSignature.DefaultAlgorithmName) {
ReadXmlSignature(e);
return;
}
ReadSignature(p);
}
private Babel.Licensing.XmlLicense ReadLicense(System.Xml.Linq.XElement e,string o) {
// Every license gets the full source text, not just the XML of its own element.
Babel.Licensing.XmlLicense p = new Babel.Licensing.XmlLicense(o);
p.Id = ByteUtilities.GetAttributeString(e,StringDecoder.czp("",60006));
p.Type = ByteUtilities.GetAttributeString(e,StringDecoder.czp("",60895));
p.IssueDate = ReadDate(e,StringDecoder.czp("",58621));
p.ExpireDate = ReadDate(e,StringDecoder.czp("",61679));
p.SupportExpireDate = ReadDate(e,StringDecoder.czp("",58835));
// When the licensee or product element is absent, that property is left unset instead of being
// filled with an empty object.
ReadLicensee(e,p);
ReadProduct(e,p);
ReadAssemblies(e,p.Assemblies);
ReadComponents(e,p.Components);
ReadRestrictions(e,p.Restrictions);
ReadFeatures(e,p.Features);
ReadFields(e,p.Fields);
return p;
}
private void ReadLicensee(System.Xml.Linq.XElement e,Babel.Licensing.XmlLicense o) {
System.Xml.Linq.XElement p = e.Element(StringDecoder.czp("",57768));
if(p == null) {
return;
}
Babel.Licensing.Licensee s = new Babel.Licensing.Licensee();
s.Id = ByteUtilities.GetAttributeString(p,StringDecoder.czp("",60006));
s.Name = ByteUtilities.GetAttributeString(p,StringDecoder.czp("",61139));
s.Company = ByteUtilities.GetAttributeString(p,StringDecoder.czp("",57485));
s.Url = ByteUtilities.GetAttributeString(p,StringDecoder.czp("",62086));
s.ContactInfo = ByteUtilities.GetAttributeString(p,StringDecoder.czp("",60987));
s.Data = ByteUtilities.GetElementBytes(p,StringDecoder.czp("",58585));
o.Licensee = s;
}
private void ReadProduct(System.Xml.Linq.XElement e,Babel.Licensing.XmlLicense o) {
System.Xml.Linq.XElement p = e.Element(StringDecoder.czp("",60415));
if(p == null) {
return;
}
Babel.Licensing.Product s = new Babel.Licensing.Product();
s.Id = ByteUtilities.GetAttributeString(p,StringDecoder.czp("",60006));
s.Name = ByteUtilities.GetAttributeString(p,StringDecoder.czp("",61139));
s.Version = ByteUtilities.GetAttributeString(p,StringDecoder.czp("",61638));
s.Url = ByteUtilities.GetAttributeString(p,StringDecoder.czp("",62086));
s.Copyright = ByteUtilities.GetAttributeString(p,StringDecoder.czp("",63530));
s.Description = ByteUtilities.GetElementString(p,StringDecoder.czp("",60278));
o.Product = s;
}
private System.Nullable<System.DateTime> ReadDate(System.Xml.Linq.XElement e,string o) => ByteUtilities.GetAttributeDate(e,o);
private void ReadAssemblies(System.Xml.Linq.XElement e,System.Collections.Generic.ICollection<string> o) {
// Descendants matches assembly elements at any depth under the license. Each one is stored as its
// AssemblyIdentity string form, so later checks compare strings.
foreach(System.Xml.Linq.XElement s in e.Descendants(StringDecoder.czp("",61602))) {
AssemblyIdentity t = new AssemblyIdentity();
t.Name = ByteUtilities.GetAttributeString(s,StringDecoder.czp("",61139));
t.Culture = ByteUtilities.GetAttributeString(s,StringDecoder.czp("",61234));
t.Version = ByteUtilities.GetAttributeString(s,StringDecoder.czp("",61638));
t.PublicKeyToken = ByteUtilities.GetAttributeString(s,StringDecoder.czp("",58719));
o.Add(t.ToString());
}
}
private void ReadComponents(System.Xml.Linq.XElement e,System.Collections.Generic.ICollection<string> o) {
System.Xml.Linq.XElement p = e.Element(StringDecoder.czp("",59042));
if(p != null) {
foreach(System.Xml.Linq.XElement t in p.Elements()) {
if(t.Value != null)o.Add(t.Value);
}
}
}
private void ReadRestrictions(System.Xml.Linq.XElement e,System.Collections.Generic.ICollection<Babel.Licensing.Restriction> o) {
System.Xml.Linq.XElement p = e.Element(StringDecoder.czp("",59055));
if(p != null) {
foreach(System.Xml.Linq.XElement t in p.Descendants(StringDecoder.czp("",61671))) {
Babel.Licensing.Restriction x = ReadRestriction(t);
if(x == null)continue;
// Id and ExpireDate are assigned after the serializer's Read, so these attribute values replace
// anything the restriction read for itself.
x.Id = ByteUtilities.GetAttributeString(t,StringDecoder.czp("",60006));
x.ExpireDate = ByteUtilities.GetAttributeDate(t,StringDecoder.czp("",61679));
o.Add(x);
}
}
}
private void ReadFields(System.Xml.Linq.XElement e,System.Collections.Generic.ICollection<Babel.Licensing.Field> o) {
System.Xml.Linq.XElement p = e.Element(StringDecoder.czp("",62880));
if(p != null) {
foreach(System.Xml.Linq.XElement t in p.Elements()) {
string ex = ByteUtilities.GetAttributeString(t,StringDecoder.czp("",61139));
// A field with a null or empty name aborts the whole load. Load then wraps this exception as
// BadLicenseFormat.
if(string.IsNullOrEmpty(ex))throw new System.InvalidOperationException(StringDecoder.czp("",63308));
Babel.Licensing.Field x = new Babel.Licensing.Field(ex,t.Value);
x.Id = ByteUtilities.GetAttributeString(t,StringDecoder.czp("",60006));
o.Add(x);
}
}
}
private void ReadFeatures(System.Xml.Linq.XElement e,System.Collections.Generic.ICollection<Babel.Licensing.Feature> o) {
System.Xml.Linq.XElement p = e.Element(StringDecoder.czp("",57486));
if(p != null) {
foreach(System.Xml.Linq.XElement t in p.Elements()) {
string name = ByteUtilities.GetAttributeString(t,StringDecoder.czp("",61139));
// A nameless feature aborts loading the same way a nameless field does.
if(string.IsNullOrEmpty(name))throw new System.InvalidOperationException(StringDecoder.czp("",62479));
Babel.Licensing.Feature x = new Babel.Licensing.Feature(name);
x.Id = ByteUtilities.GetAttributeString(t,StringDecoder.czp("",60006));
x.ExpireDate = ByteUtilities.GetAttributeDate(t,StringDecoder.czp("",61679));
x.Description = ByteUtilities.GetElementString(t,StringDecoder.czp("",60278));
x.Data = ByteUtilities.GetElementBytes(t,StringDecoder.czp("",58585));
x.Key = ByteUtilities.GetElementBytes(t,StringDecoder.czp("",63697));
o.Add(x);
}
}
}
private Babel.Licensing.Restriction ReadRestriction(System.Xml.Linq.XElement e) {
// The type attribute must be namespace-qualified. If it is missing, the status exception is
// raised, and Load rethrows it without wrapping.
System.Xml.Linq.XAttribute x = e.Attribute(System.Xml.Linq.XName.Get(StringDecoder.czp("",60895),StringDecoder.czp("",62878)));
if(x == null)throw new Babel.Licensing.BabelLicenseException(Babel.Licensing.LicenseStatus.BadRestrictionFormat);
string o = x.Value;
// The factory receives the type name and the element's full XML text, so it can build the
// restriction from either.
Babel.Licensing.Restriction p = factory.CreateRestriction(o,e.ToString());
if(p == null)throw new Babel.Licensing.BabelLicenseException(string.Format(StringDecoder.czp("",58687),o));
// The restriction's own ILicenseSerializable implementation is preferred, then the locator's
// serializer. With neither, the restriction is returned as the factory built it.
Babel.Licensing.ILicenseSerializable s = p as Babel.Licensing.ILicenseSerializable;
if(s == null)s = LicenseSerializerLocator.GetSerializer(p);
if(s != null) {
using(System.Xml.XmlReader t = e.CreateReader()) {
s.Read(t);
}
}
return p;
}
public static System.Xml.Linq.XElement FindSignature(System.Xml.Linq.XElement e) {
if(e == null)return null;
// Lookup order: first the unqualified name, then the same local name in the XML-DSig namespace. A
// null root yields null, which means the document is unsigned.
System.Xml.Linq.XElement o = e.Element(StringDecoder.czp("",58309));
if(o == null)o = e.Element(System.Xml.Linq.XName.Get(StringDecoder.czp("",58309),Babel.Licensing.XmlDigitalSignature.DefaultAlgorithmName));
return o;
}
private void ReadXmlSignature(System.Xml.Linq.XDocument e) {
// The document is serialized again with ToString, and that text is what gets verified, so parse
// options affect what is checked.
Babel.Licensing.XmlDigitalSignature o = Babel.Licensing.XmlDigitalSignature.CreateFromSignedXml(e.ToString());
signatureProvider = o;
signatureValue = o.SignatureValue;
}
private void ReadSignature(System.Xml.Linq.XElement e) {
System.Xml.Linq.XElement o = e.Element(StringDecoder.czp("",62445));
// Without the inner provider element, both SignatureProvider and SignatureValue are left as they
// were.
if(o == null)return;
string p = ByteUtilities.GetAttributeString(o,StringDecoder.czp("",61139));
// Only a missing name is rejected here; an empty name still goes to the factory. A null provider
// leads to NotSupportedException, which Load wraps as BadLicenseFormat.
if(p == null)throw new Babel.Licensing.BabelLicenseException(StringDecoder.czp("",61553));
Babel.Licensing.ISignatureProvider s = CreateSignatureProvider(p);
if(s == null)throw new System.NotSupportedException(string.Format(StringDecoder.czp("",61813),p));
// The reader covers the whole signature element, so the provider sees its siblings as well,
// including the value element.
using(System.Xml.XmlReader x = e.CreateReader()) {
ReadSignatureProvider(s,x);
}
signatureProvider = s;
System.Xml.Linq.XElement t = e.Element(StringDecoder.czp("",58145));
// The value element is optional. Invalid Base64 throws a FormatException, which Load wraps.
if(t != null)signatureValue = System.Convert.FromBase64String(t.Value);
}
private Babel.Licensing.ISignatureProvider CreateSignatureProvider(string e) => factory.CreateSignatureProvider(e);
private static void ReadSignatureProvider(Babel.Licensing.ISignatureProvider e,System.Xml.XmlReader o) {
// A provider that is not ILicenseSerializable is used with its default settings.
Babel.Licensing.ILicenseSerializable p = e as Babel.Licensing.ILicenseSerializable;
if(p != null)p.Read(o);
}
}
