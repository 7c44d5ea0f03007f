namespace Babel.Licensing
{
    /// <summary>Signs license data and verifies its signature.</summary>
    public interface ISignatureProvider
    {
        /// <summary>
        /// Stored with a license. CustomFactoryBase matches it to choose a provider when reading.
        /// </summary>
        string AlgorithmName { get; }

        byte[] SignData(byte[] data);

        bool VerifyData(byte[] data, byte[] signature);
    }

    /// <summary>An object that reads and writes its own parameters (an XmlReader/XmlWriter or a binary reader/writer).</summary>
    public interface ILicenseSerializable
    {
        void Read(object context);

        void Write(object context);
    }
}
