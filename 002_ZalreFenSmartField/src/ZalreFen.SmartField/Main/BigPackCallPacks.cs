internal sealed partial class StateFactories
{
    internal class PrimaryStateBuilder : StateBuilderBase
    {
        protected override BuildResult BuildState()
        {
            var cnt = BigInteger.bfr;
            BigInteger b = BigInteger.biq(1);
            byte[] seed = null;
            BigInteger order = cqj("CorAppDom");
            BigInteger cofactor = BigInteger.biq(4);

            var it = new KeyState(409, 87, cnt, b, order, cofactor);
            ISecureRandom r = it.__nb15e3d43d3494d1ce469f8e0(ByteLookup.bqa("DMDManBPrj"));
            return new BuildResult(it, r, order, cofactor, seed);
        }

        internal static readonly StateBuilderBase PrimaryInstance = new PrimaryStateBuilder();
    }

    internal class SecondaryStateBuilder : StateBuilderBase
    {
        SecondaryStateBuilder() { }

        protected override BuildResult BuildState()
        {
            BigInteger a = BigInteger.biq(1L);
            BigInteger b = cqj(StringDecoder.czp("", 59254));
            byte[] seed = ByteLookup.bqa("0<");
            BigInteger order = cqj("DbgApplicationFast");
            BigInteger cofactor = BigInteger.biq(2L);

            var it = new KeyState(409, 87, a, b, order, cofactor);
            ISecureRandom r = it.__nb15e3d43d3494d1ce469f8e0(ByteLookup.bqa("DMDMemBPrj"));
            return new BuildResult(it, r, order, cofactor, seed);
        }

        internal static readonly StateBuilderBase SecondaryInstance = new SecondaryStateBuilder();
    }

    internal class TertiaryStateBuilder : StateBuilderBase
    {
        TertiaryStateBuilder() { }

        protected override BuildResult BuildState()
        {
            BigInteger a = BigInteger.bfr;
            BigInteger b = BigInteger.biq(1L);
            byte[] seed = null;
            BigInteger order = cqj("CorAppDomManaged");
            BigInteger cofactor = BigInteger.biq(4);

            var it = new KeyState(571, 2, 5, 10, a, b, order, cofactor);
            ISecureRandom r = it.__nb15e3d43d3494d1ce469f8e0(ByteLookup.bqa("CtmDbgPrj"));
            return new BuildResult(it, r, order, cofactor, seed);
        }

        internal static readonly StateBuilderBase TertiaryInstance = new TertiaryStateBuilder();
    }

    internal class EmptyStateBuilder : StateBuilderBase { EmptyStateBuilder() { } }
}
