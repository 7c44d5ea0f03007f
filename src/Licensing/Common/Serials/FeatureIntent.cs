namespace Licensing.Common.Serials
{
	/// <summary>
	/// What a serial is sold for, kept in the serial's feature level token.
	/// </summary>
	public enum FeatureIntent
	{
		/// <summary>A desktop: activated for the computer.</summary>
		Intent0 = 0,

		/// <summary>A terminal server: activated for each user.</summary>
		Intent1 = 1
	}
}
