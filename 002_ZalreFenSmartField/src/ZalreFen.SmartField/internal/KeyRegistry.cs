using System.Collections;

internal sealed class KeyRegistry
{
	internal static readonly IDictionary ValueNames;
	internal static readonly IDictionary Handlers;
	internal static readonly IDictionary Labels;

	private KeyRegistry()
	{
	}

	static KeyRegistry()
	{
		ValueNames = DictionaryFactory.bny();
		Handlers = DictionaryFactory.bny();
		Labels = DictionaryFactory.bny();

		BigInteger first = new BigInteger(StringDecoder.czp("", 62639));
		BigInteger extra = new BigInteger(StringDecoder.czp("", 60238));
		Descriptor descriptor = new Descriptor(first, new BigInteger(StringDecoder.czp("", 59893)), new BigInteger(StringDecoder.czp("", 62232)));
		Handlers[KeyTable.LookupKey15] = new ISigner(descriptor, descriptor.__ncf35563bb82f59cca8962952(BigInteger.bfs, new BigInteger(StringDecoder.czp("", 63527)), false), extra);

		first = new BigInteger(StringDecoder.czp("", 62639));
		extra = new BigInteger(StringDecoder.czp("", 60238));
		descriptor = new Descriptor(first, new BigInteger(StringDecoder.czp("", 59893)), new BigInteger(StringDecoder.czp("", 62232)));
		Handlers[KeyTable.LookupKey18] = new ISigner(descriptor, descriptor.__ncf35563bb82f59cca8962952(BigInteger.bfs, new BigInteger(StringDecoder.czp("", 63527)), false), extra);

		first = new BigInteger(StringDecoder.czp("", 60081));
		extra = new BigInteger(StringDecoder.czp("", 59427));
		descriptor = new Descriptor(first, new BigInteger(StringDecoder.czp("", 57836)), new BigInteger(StringDecoder.czp("", 60682)));
		Handlers[KeyTable.LookupKey16] = new ISigner(descriptor, descriptor.__ncf35563bb82f59cca8962952(BigInteger.bfs, new BigInteger(StringDecoder.czp("", 57951)), false), extra);

		first = new BigInteger(StringDecoder.czp("", 61598));
		extra = new BigInteger(StringDecoder.czp("", 60698));
		descriptor = new Descriptor(first, new BigInteger(StringDecoder.czp("", 60348)), new BigInteger(StringDecoder.czp("", 60751)));
		Handlers[KeyTable.LookupKey19] = new ISigner(descriptor, descriptor.__ncf35563bb82f59cca8962952(BigInteger.bfr, new BigInteger(StringDecoder.czp("", 60022)), false), extra);

		first = new BigInteger(StringDecoder.czp("", 61598));
		extra = new BigInteger(StringDecoder.czp("", 60698));
		descriptor = new Descriptor(first, new BigInteger(StringDecoder.czp("", 60348)), new BigInteger(StringDecoder.czp("", 60751)));
		Handlers[KeyTable.LookupKey17] = new ISigner(descriptor, descriptor.__ncf35563bb82f59cca8962952(BigInteger.bfr, new BigInteger(StringDecoder.czp("", 60022)), false), extra);

		ValueNames[StringDecoder.czp("", 58111)] = KeyTable.LookupKey15;
		ValueNames[StringDecoder.czp("", 57601)] = KeyTable.LookupKey16;
		ValueNames[StringDecoder.czp("", 57411)] = KeyTable.LookupKey17;
		ValueNames[StringDecoder.czp("", 59144)] = KeyTable.LookupKey18;
		ValueNames[StringDecoder.czp("", 63699)] = KeyTable.LookupKey19;

		Labels[KeyTable.LookupKey15] = StringDecoder.czp("", 58111);
		Labels[KeyTable.LookupKey16] = StringDecoder.czp("", 57601);
		Labels[KeyTable.LookupKey17] = StringDecoder.czp("", 57411);
		Labels[KeyTable.LookupKey18] = StringDecoder.czp("", 59144);
		Labels[KeyTable.LookupKey19] = StringDecoder.czp("", 63699);
	}

	public static ISigner GetHandler(KeyHandle handle)
	{
		return (ISigner)Handlers[handle];
	}
}
