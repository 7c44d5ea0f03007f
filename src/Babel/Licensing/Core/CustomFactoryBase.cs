using System;
using Babel.Licensing;

/// <summary>
/// Creates the toolkit's own restrictions and signature providers by the name a license stores;
/// a name it does not know is handed to <see cref="CreateRestrictionByType"/> or
/// <see cref="CreateSignatureProviderByType"/>, which derived factories answer.
/// </summary>
internal class CustomFactoryBase : ILicenseFactory
{
    /// <summary>
    /// Factories, not instances: each lookup makes fresh objects, so a returned restriction is
    /// never shared.
    /// </summary>
    private static readonly Func<Restriction>[] restrictions =
    {
        () => new TrialRestriction(),
        () => new HardwareRestriction(),
        () => new UsageRestriction(),
        () => new BetaRestriction(),
        () => new DomainRestriction()
    };

    private static readonly Func<ISignatureProvider>[] signatureProviders =
    {
        () => new RSASignature(),
        () => new ECDsaSignature()
    };

    public Restriction CreateRestriction(string name)
    {
        if (name == null)
            throw new ArgumentNullException("name");

        // Each candidate is built just to read its Name. The compare is exact and case-sensitive,
        // and the first match in array order wins.
        foreach (Func<Restriction> create in restrictions)
        {
            Restriction restriction = create();
            if (restriction.Name == name)
                return restriction;
        }

        // Names not in the table go to the virtual hook, which returns null here.
        return CreateRestrictionByType(name);
    }

    public ISignatureProvider CreateSignatureProvider(string name)
    {
        if (name == null)
            throw new ArgumentNullException("name");

        foreach (Func<ISignatureProvider> create in signatureProviders)
        {
            ISignatureProvider provider = create();
            if (provider.AlgorithmName == name)
                return provider;
        }

        return CreateSignatureProviderByType(name);
    }

    /// <summary>
    /// Override to make custom restrictions; null means the name is unknown.
    /// </summary>
    public virtual Restriction CreateRestrictionByType(string name)
    {
        return null;
    }

    public virtual ISignatureProvider CreateSignatureProviderByType(string name)
    {
        return null;
    }
}
