using System;
using System.Reflection;
using System.Xml.Linq;
using Babel.Licensing;

/// <summary>
/// Creates a restriction that no factory knows by name, for a license bound to a type: the context's
/// restriction factory is asked first, then the type the restriction element names is looked up
/// (full name, or a Restriction class of that name in the licensed type's or the instance's assembly).
/// </summary>
internal static class RestrictionBuilder
{
    public static Restriction CreateRestriction(string restrictionXml, ILicenseContext context, Type type, object instance)
    {
        if (restrictionXml == null)
            throw new ArgumentNullException("restrictionXml");

        // Malformed XML throws XmlException from XElement.Parse, and it reaches the caller.
        XAttribute typeAttribute = XElement.Parse(restrictionXml)
            .Attribute(XName.Get(StringDecoder.czp("", 60895), StringDecoder.czp("", 62878)));
        if (typeAttribute == null || ByteUtilities.IsBlank(typeAttribute.Value))
            throw new BabelLicenseException(LicenseStatus.BadRestrictionFormat);
        string name = typeAttribute.Value.Trim();

        // A restriction from the context's factory wins over any lookup by type.
        if (context != null)
        {
            IRestrictionFactory factory = context.GetService(typeof(IRestrictionFactory)) as IRestrictionFactory;
            Restriction restriction = factory != null ? factory.CreateRestriction(name) : null;
            if (restriction != null)
                return restriction;
        }

        // The lookup order is Type.GetType first, then the licensed type's assembly, then the
        // instance's assembly. A name that is not assembly-qualified makes Type.GetType search
        // only the calling assembly and the core library.
        Type restrictionType = Type.GetType(name, false)
            ?? FindRestrictionType(type != null ? type.Assembly : null, name)
            ?? FindRestrictionType(instance != null ? instance.GetType().Assembly : null, name);
        // A type that is not a concrete Restriction subclass gives null, not an exception.
        if (restrictionType == null || !typeof(Restriction).IsAssignableFrom(restrictionType) || restrictionType.IsAbstract)
            return null;

        return (Restriction)ByteUtilities.CreateInstance(restrictionType);
    }

    private static Type FindRestrictionType(Assembly assembly, string name)
    {
        if (assembly == null)
            return null;

        Type found = assembly.GetType(name, false);
        if (found != null)
            return found;

        // The first match in GetTypes order wins, and names are compared case-sensitively. "Trial"
        // also matches a class named TrialRestriction. GetTypes throws ReflectionTypeLoadException
        // if a type of the assembly cannot load.
        foreach (Type candidate in assembly.GetTypes())
        {
            if (typeof(Restriction).IsAssignableFrom(candidate) && !candidate.IsAbstract &&
                (candidate.Name == name || candidate.Name == name + "Restriction"))
                return candidate;
        }
        return null;
    }
}
