using System;

namespace Babel.Licensing
{
    /// <summary>Creates a restriction from the name a license stores.</summary>
    public interface IRestrictionFactory
    {
        /// <summary>
        /// May return null for a name it cannot make, as CustomFactoryBase does.
        /// </summary>
        Restriction CreateRestriction(string name);
    }

    /// <summary>Creates a signature provider from the algorithm name a license stores.</summary>
    public interface ISignatureProviderFactory
    {
        ISignatureProvider CreateSignatureProvider(string name);
    }

    /// <summary>Creates the restrictions and signature providers a license names.</summary>
    public interface ILicenseFactory : IRestrictionFactory, ISignatureProviderFactory
    {
    }

    /// <summary>Lets the caller supply the restrictions a license reader does not know.</summary>
    public interface ICreateCustomRestriction
    {
        /// <summary>
        /// Raised for a restriction name the reader has no factory entry for.
        /// </summary>
        event EventHandler<CreateCustomRestrictionEventArgs> CreateCustomRestriction;
    }

    /// <summary>Lets the caller supply the signature providers a license reader does not know.</summary>
    public interface ICreateCustomSignatureProvider
    {
        /// <summary>
        /// Raised for an algorithm name the reader has no factory entry for.
        /// </summary>
        event EventHandler<CreateCustomSignatureProviderEventArgs> CreateCustomSignatureProvider;
    }
}
