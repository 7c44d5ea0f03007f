/*
 * Computes a 128-bit digest of a byte range from a 32-bit seed. The seed comes from one of the
 * constructors and is kept in h1. Hash checks the range and calls ComputeHash. ComputeHash mixes
 * 16-byte blocks into two 64-bit lanes, folds in up to 15 trailing bytes, finalises both lanes and
 * stores them in h2 and h3. Digest and ToGuid read those two fields, so they only show a hash
 * after Hash has run.
 */
using System;

sealed class GuidHasher
{
    /// <summary>
    /// Seed for both lanes. It is set only by a constructor; ComputeHash reads it but never writes
    /// it, so repeated hashes of the same input match.
    /// </summary>
    private uint h1;

    /// <summary>
    /// Low half of the digest, written only by ComputeHash.
    /// </summary>
    private ulong h2;

    private ulong h3;

    /// <summary>
    /// Each call builds a new 16-byte array from h2 (bytes 0–7) and h3 (bytes 8–15). BitConverter
    /// lays them out in platform byte order, and callers may modify the returned array.
    /// </summary>
    public byte[] Digest
    {
        get
        {
            var bytes = new byte[16];

            Array.Copy(BitConverter.GetBytes(h2), 0, bytes, 0, 8);
            Array.Copy(BitConverter.GetBytes(h3), 0, bytes, 8, 8);

            return bytes;
        }
    }

    public GuidHasher()
    {
        // Four random bytes become the seed, so separate instances can produce different digests
        // for the same input.
        var random = new Random();

        var bytes = new byte[4];
        random.NextBytes(bytes);

        this.h1 = (uint)BitConverter.ToInt32(bytes, 0);
    }

    /// <summary>
    /// The int's bits are reinterpreted, so -1 becomes 0xFFFFFFFF. Equal seeds give equal digests.
    /// </summary>
    public GuidHasher(int seed) =>
        this.h1 = (uint)seed;


    public byte[] Hash(byte[] bytes, int offset, int count)
    {
        if (bytes == null)
            throw new ArgumentNullException();

        if (offset < 0)
            throw new ArgumentOutOfRangeException();
        if (count < 0 || count > bytes.Length)
            throw new ArgumentException();
        // This rejects ranges that run past the end. For length 10, offset 4 and count 7 it
        // throws, since 10 - 7 = 3 < 4. It also rejects an offset beyond the end even when count
        // is 0.
        if (bytes.Length - count < offset)
            throw new ArgumentException();


        ComputeHash(bytes, offset, count);


        return Digest;
    }

    public Guid ToGuid() =>
        new Guid(Digest);


    private void ComputeHash(byte[] data, int offset, int count)
    {
        // Both lanes start from the same seed, widened to 64 bits.
        ulong l1 = this.h1;
        ulong l2 = this.h1;

        // For example, count 37 gives 2 full blocks (32 bytes) and leaves a 5-byte tail.
        var blockCount = count / 16;


        for (var block = 0; block < blockCount; block++)
        {
            // Block b is read as two 8-byte words, at offset + 16b and at offset + 16b + 8.
            var i1 = BitOps.ReadUInt64(data, offset + 2 * block * 8);
            var i2 = BitOps.ReadUInt64(data, offset + (2 * block + 1) * 8);

            // The first word is multiplied by c1, rotated 31 and multiplied by c2. The second word
            // uses the same steps with the constants swapped and a rotation of 33.
            i1 *= c1;
            i1 = BitOps.RotateLeft(i1, 31);
            i1 *= c2;

            l1 ^= i1;

            // Adding the other lane after each xor makes both lanes depend on every block.
            l1 = BitOps.RotateLeft(l1, 27);
            l1 += l2;
            l1 = l1 * 5 + 0x52DCE729;

            i2 *= c2;
            i2 = BitOps.RotateLeft(i2, 33);
            i2 *= c1;

            l2 ^= i2;

            l2 = BitOps.RotateLeft(l2, 31);
            l2 += l1;
            l2 = l2 * 5 + 0x38495AB5;
        }


        var tailOffset = offset + blockCount * 16;
        ulong tailK1 = 0;
        ulong tailK2 = 0;

        // Because count is non-negative, count & 15 equals count % 16; for 37 it is 5.
        var tail = count & 15;

        // Cases fall through via goto from the highest tail byte down. Tail bytes 8–14 build
        // tailK2 for lane 2, and bytes 0–7 build tailK1 for lane 1. With a 5-byte tail, case 5
        // puts byte 4 at bits 32–39 and continues down to byte 0 at bits 0–7.
        switch (tail)
        {
            case 15: tailK2 ^= (ulong)data[tailOffset + 14] << 48; goto case 14;
            case 14: tailK2 ^= (ulong)data[tailOffset + 13] << 40; goto case 13;
            case 13: tailK2 ^= (ulong)data[tailOffset + 12] << 32; goto case 12;
            case 12: tailK2 ^= (ulong)data[tailOffset + 11] << 24; goto case 11;
            case 11: tailK2 ^= (ulong)data[tailOffset + 10] << 16; goto case 10;
            case 10: tailK2 ^= (ulong)data[tailOffset + 9] << 8; goto case 9;
            case 9:
                tailK2 ^= data[tailOffset + 8];

                tailK2 *= c2;
                tailK2 = BitOps.RotateLeft(tailK2, 33);
                tailK2 *= c1;
                l2 ^= tailK2;
                goto case 8;
            // Tail words are built least-significant byte first, so their layout does not depend
            // on platform byte order.
            case 8: tailK1 ^= (ulong)data[tailOffset + 7] << 56; goto case 7;
            case 7: tailK1 ^= (ulong)data[tailOffset + 6] << 48; goto case 6;
            case 6: tailK1 ^= (ulong)data[tailOffset + 5] << 40; goto case 5;
            case 5: tailK1 ^= (ulong)data[tailOffset + 4] << 32; goto case 4;
            case 4: tailK1 ^= (ulong)data[tailOffset + 3] << 24; goto case 3;
            case 3: tailK1 ^= (ulong)data[tailOffset + 2] << 16; goto case 2;
            case 2: tailK1 ^= (ulong)data[tailOffset + 1] << 8; goto case 1;
            case 1:
                tailK1 ^= data[tailOffset];

                tailK1 *= c1;
                tailK1 = BitOps.RotateLeft(tailK1, 31);
                tailK1 *= c2;
                l1 ^= tailK1;
                goto case 0;
            case 0: break;
            default: throw new InvalidOperationException();
        }

        // Folding in the length means an empty input and a single zero byte give different
        // digests, even though a zero tail leaves l1 unchanged.
        l1 ^= (ulong)count;
        l2 ^= (ulong)count;

        // Cross-adding before and after Mix makes each output half depend on both lanes.
        l1 += l2;
        l2 += l1;

        l1 = Mix(l1);
        l2 = Mix(l2);

        l1 += l2;
        l2 += l1;

        this.h2 = l1;
        this.h3 = l2;
    }

    /// <summary>
    /// This is the final avalanche step: xor-shift by 33, multiply, and repeat, so each input bit
    /// affects many output bits. Mix(0) is 0.
    /// </summary>
    private static ulong Mix(ulong k)
    {
        k ^= k >> 33;
        k *= 0xff51afd7ed558ccd;
        k ^= k >> 33;
        k *= 0xc4ceb9fe1a85ec53;
        k ^= k >> 33;

        return k;
    }

    /// <summary>
    /// Shared by all instances. Blocks and tails use them in the same order, so a tail word is
    /// mixed exactly like a block word.
    /// </summary>
    private static ulong c1 = 0x87c37b91114253d5;
    private static ulong c2 = 0x4cf5ad432745937f;
}
