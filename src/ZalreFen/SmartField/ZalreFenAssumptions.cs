/// <summary>
/// Defines the assumptions that developers using Act! APIs to develop ZalreFen add-ins to Act! can make.
/// </summary>
namespace ZalreFen.SmartField
{
    /// <summary>
    /// Defines constants that identify the ZalreFen key for customizations of Act!
    /// </summary>
    public class ZalreFenAssumptions
    {
        /// <summary>
        /// Identifies the ZalreFen key for customizations of Act!
        /// </summary>
        public const string IHOST_ZALREFEN_KEY = "IHostZalreFen";
    }
}
