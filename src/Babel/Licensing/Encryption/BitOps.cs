/// <summary>
/// Rotates 64-bit values left and reads a UInt64 from a byte array in the platform's byte order.
/// </summary>
static class BitOps
{
    public static ulong RotateLeft(ulong value, int count) =>
        value << count | value >> 64 - count;

    public static ulong ReadUInt64(byte[] bytes, int offset) =>
        System.BitConverter.ToUInt64(bytes, offset);
}
