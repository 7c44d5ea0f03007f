using System.Runtime.CompilerServices;


static class BitOps
{
    public static ulong RotateLeft(ulong a, int b) =>
        a << b | a >> 64 - b;

    public static ulong ReadUInt64(byte[] bytes, int offset) =>
        System.BitConverter.ToUInt64(bytes, offset);
}
