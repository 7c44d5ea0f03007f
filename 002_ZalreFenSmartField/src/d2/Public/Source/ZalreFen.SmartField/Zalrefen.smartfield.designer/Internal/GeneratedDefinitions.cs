internal sealed class LicenseStrings
{
	public static readonly KeyHandle BaseKey = new KeyHandle(StringDecoder.czp("", 62318));

	public static readonly KeyHandle ProductKey = new KeyHandle((BaseKey + StringDecoder.czp("", 58812)));

	public static readonly KeyHandle VendorKey = new KeyHandle((BaseKey + StringDecoder.czp("", 59444)));

	public static readonly KeyHandle ModuleKey = new KeyHandle((BaseKey + StringDecoder.czp("", 63038)));

	public static readonly KeyHandle SecretKey = new KeyHandle((BaseKey + StringDecoder.czp("", 61105)));

	public static readonly KeyHandle SuffixKey = new KeyHandle((SecretKey + StringDecoder.czp("", 60325)));

	public static readonly KeyHandle HeaderKey = new KeyHandle((SecretKey + StringDecoder.czp("", 58100)));

	public static readonly KeyHandle FooterKey = new KeyHandle((SecretKey + StringDecoder.czp("", 62464)));

	public static readonly KeyHandle RootKey = new KeyHandle((BaseKey + StringDecoder.czp("", 60995)));

	public static readonly KeyHandle ChannelKey = new KeyHandle((RootKey + StringDecoder.czp("", 62903)));

	public static readonly KeyHandle RegionKey = new KeyHandle((RootKey + StringDecoder.czp("", 60325)));

	public static readonly KeyHandle TokenKey = new KeyHandle((BaseKey + StringDecoder.czp("", 62612)));

	public static readonly KeyHandle LocaleKey = new KeyHandle((TokenKey + StringDecoder.czp("", 62903)));

	public static readonly KeyHandle PrefixKey = new KeyHandle((LocaleKey + StringDecoder.czp("", 62903)));

	public static readonly KeyHandle VersionKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 62903)));

	public static readonly KeyHandle EditionKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 60325)));

	public static readonly KeyHandle ClientKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 58100)));

	public static readonly KeyHandle SerialKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 62464)));

	public static readonly KeyHandle PartnerKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 57471)));

	public static readonly KeyHandle StampKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 62277)));

	public static readonly KeyHandle LabelKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 61462)));

	public static readonly KeyHandle FeatureKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 57711)));

	public static readonly KeyHandle PlatformKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 60069)));

	public static readonly KeyHandle ChecksumKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 57562)));

	public static readonly KeyHandle NonceKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 57755)));

	public static readonly KeyHandle SignatureKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 62934)));

	public static readonly KeyHandle ExpiryKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 58301)));

	public static readonly KeyHandle CustomerKey = new KeyHandle((PrefixKey + StringDecoder.czp("", 60407)));

	private LicenseStrings()
	{
	}
}
