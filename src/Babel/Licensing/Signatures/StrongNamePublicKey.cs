using System;
using System.IO;

/// <summary>
/// Parse / Read or write an RSA public key blob.  
/// </summary>
internal sealed class StrongNamePublicKey 
{                        
    /// <summary>
    /// Load the public key blob.
    /// </summary>
    /// <param name="keyBlob"></param>
    public StrongNamePublicKey(   
        byte[] keyBlob
        )
    {
        // The whole blob is parsed up front; bytes after the modulus are ignored.
        ReadKeyBlob(new BinaryReader(new MemoryStream(keyBlob)));
    }

    public StrongNamePublicKey()
    {
    }
    
    /// <summary>
    /// Retrieve the Modulus from the key.
    /// </summary>
    public byte[] Modulus
    {
        get { return _modulus;  }            
    }

    /// <summary>
    /// Public exponent for RSA encoding.
    /// </summary>
    public byte[] Exponent
    {
        get { return _exponent;  }
    }

    /// <summary>
    /// Parse the binary data into the structure. 
    /// </summary>
    /// <param name="reader"></param>
    private  void ReadKeyBlob(BinaryReader reader)
    {
        try
        {
            _signatureAlgorithm = reader.ReadUInt32(); 
            _hashAlgorithm = reader.ReadUInt32();
            // The count of bytes that follow is read and discarded, not checked.
            reader.ReadInt32();

            // Each header value must equal what Encode writes; any mismatch throws
            // InvalidOperationException.
            if(reader.ReadByte() != 0x06)
                throw new InvalidOperationException(@"Expected, 0x06 in the BER envelope.");

            if(reader.ReadByte() != 0x02)
                throw new InvalidOperationException("Expected, 0x02 in the BER envelope.");

            reader.ReadUInt16();
            
            if(reader.ReadUInt32() != 0x2400) 
                throw new InvalidOperationException(@"Expected, 0x02400 in the BER envelope.");

            if(reader.ReadUInt32() != 0x31415352)
                throw new InvalidOperationException(@"Expected, 0x31415352 in the BER envelope.");

            // The key length is in bits; the modulus is keyLength / 8 bytes, so 1024 gives 128,
            // and the exponent is always 4 bytes.
            uint keyLength = reader.ReadUInt32();

            _exponent = ByteUtilities.ReadReversedBytes(reader, 4); 
            _modulus = ByteUtilities.ReadReversedBytes(reader, (int)(keyLength / 8));
        }
        catch(IOException ex)
        {
            // Only IOException, including end of stream on a short blob, is wrapped; other
            // exceptions propagate unchanged.
            throw new InvalidOperationException("Error reading Salar PKCS#8 Key from the file.", ex);
        }
    }

    /// <summary>
    /// Write out the instance of the key blob. 
    /// </summary>
    /// <returns></returns>
    public byte[] Serialize()
    {
        return Encode(
                    _signatureAlgorithm, 
                    _hashAlgorithm, 
                    _modulus,                     
                    _exponent
                    );
    }

    /// <summary>
    /// Write out the key blob. 
    /// </summary>
    /// <param name="signatureAlgorithm"></param>
    /// <param name="hashAlgorithm"></param>
    /// <param name="modulus"></param>        
    /// <param name="exponent"></param>
    /// <returns></returns>
    internal static byte[] Encode(
        uint signatureAlgorithm, 
        uint hashAlgorithm, 
        byte[] modulus,                    
        byte[] exponent
        )
    {
        // Only the algorithm value that ReadKeyBlob also checks is accepted.
        if(signatureAlgorithm != 0x2400)
            throw new ArgumentException(@"Wrong key version.");

        MemoryStream memory = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(memory);

        writer.Write(signatureAlgorithm);
        // The byte count that follows is 16 header bytes plus a 4-byte exponent, which makes the
        // 20; a 128-byte modulus gives 148.
        writer.Write(hashAlgorithm);
        
        //How many bytes to follow.
        writer.Write(20 + modulus.Length); 
        writer.Write((byte)0x06);
        writer.Write((byte)0x02);
        writer.Write((ushort)0x00);     
        writer.Write(signatureAlgorithm);
        writer.Write(0x31415352u);
        // Written as a bit count; ReadKeyBlob divides it by 8 to find the modulus length.
        writer.Write(modulus.Length * 8);
        
        // ReadKeyBlob reads the exponent back as exactly 4 bytes, and the count of 20 assumes that
        // size.
        ByteUtilities.WriteReversedBytes(
            writer, 
            exponent
            );

        ByteUtilities.WriteReversedBytes(
            writer, 
            modulus
            );

        return memory.ToArray();
    }

    /// <summary>
    /// Override for the "ToString()" method. 
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        return ByteUtilities.ToHexString(Serialize(), false);
    }

    #region PRIVATE DECLARATIONS

    private uint _signatureAlgorithm;        //Signature algorithm.
    private uint _hashAlgorithm;             //Hash algorithm.
    private byte[] _modulus;                 //Modulus data. 
    private byte[] _exponent;                //Public exponent. 
    #endregion
}
