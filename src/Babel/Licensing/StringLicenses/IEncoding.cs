namespace Babel.Licensing
{
	/// <summary>
	/// Writes bytes as text and reads them back.
	/// </summary>
	public interface IEncoding
	{
		string Encode(byte[] buffer);

		byte[] Decode(string encoded);

		/// <summary>
		/// LicenseLoader keeps '-' in the text when this returns true for it, and strips it
		/// otherwise.
		/// </summary>
		bool IsValidChar(char value);
	}
}
