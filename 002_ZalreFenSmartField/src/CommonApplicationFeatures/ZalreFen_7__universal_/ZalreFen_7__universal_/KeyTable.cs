internal abstract class KeyTable
{
    public static readonly KeyHandle LookupKey01 = new KeyHandle(StringDecoder.Decode("", 58197));

    public static readonly KeyHandle LookupKey02 = new KeyHandle(StringDecoder.Decode("", 59915));

    public static readonly KeyHandle LookupKey03 = new KeyHandle(StringDecoder.Decode("", 60517));

    public static readonly KeyHandle LookupKey04 = new KeyHandle(StringDecoder.Decode("", 58523));

    public static readonly KeyHandle LookupKey05 = new KeyHandle(StringDecoder.Decode("", 61796));

    public static readonly KeyHandle LookupKey06 = new KeyHandle(StringDecoder.Decode("", 57454));

    public static readonly KeyHandle LookupKey07 = new KeyHandle(StringDecoder.Decode("", 60172));

    public static readonly KeyHandle LookupKey08 = new KeyHandle(StringDecoder.Decode("", 57484));

    public static readonly KeyHandle LookupKey09 = new KeyHandle(StringDecoder.Decode("", 58588));

    public static readonly KeyHandle LookupKey10 = new KeyHandle(StringDecoder.Decode("", 63128));

    public static readonly KeyHandle LookupKey11 = new KeyHandle(StringDecoder.Decode("", 59789));

    public static readonly KeyHandle LookupKey12 = new KeyHandle(StringDecoder.Decode("", 59573));

    public static readonly KeyHandle LookupKey13 = new KeyHandle(StringDecoder.Decode("", 57571));

    public static readonly KeyHandle LookupKey14 = new KeyHandle(StringDecoder.Decode("", 61264));

    public static readonly KeyHandle LookupKey15 = new KeyHandle(StringDecoder.Decode("", 62337));

    public static readonly KeyHandle LookupKey16 = new KeyHandle(StringDecoder.Decode("", 58686));

    public static readonly KeyHandle LookupKey17 = new KeyHandle(StringDecoder.Decode("", 62871));

    public static readonly KeyHandle LookupKey18 = new KeyHandle(StringDecoder.Decode("", 57477));

    public static readonly KeyHandle LookupKey19 = new KeyHandle(StringDecoder.Decode("", 59368));

    public static readonly KeyHandle LookupKey20 = new KeyHandle(StringDecoder.Decode("", 57477));

    public static readonly KeyHandle LookupKey21 = new KeyHandle(StringDecoder.Decode("", 59368));

    protected KeyTable()
    {
    }
}
