/*
 * Gets RSACryptoServiceProvider instances for keys either from a key blob file on disk or from a
 * named CSP key container, and deletes key containers. GetPrivateKey reads the whole file through
 * ReadKeyFile, changes one header byte and imports the bytes with ImportCspBlob, while
 * GetKeyFromContainer opens a container already in the machine key store instead of reading a
 * file.
 */
using System;
using System.IO;
using System.Security.Cryptography;

internal static class KeyFileReader
{
    public static RSACryptoServiceProvider GetPrivateKey(string keyContainer)
    {
        if (keyContainer == null)
            throw new ArgumentNullException("keyContainer");

        byte[] keyBlob = ReadKeyFile(keyContainer);
        // The blob from disk is changed in place: the byte at offset 5 gets its high bit set
        // before import. A file shorter than six bytes throws IndexOutOfRangeException here.
        keyBlob[5] |= 128;
        return ImportKeyBlob(keyBlob);
    }

    public static RSACryptoServiceProvider GetKeyFromContainer(string keyContainer)
    {
        if (keyContainer == null)
            throw new ArgumentNullException("keyContainer");

        // UseExistingKey makes this fail if the container holds no key, rather than creating a new
        // one.
        return new RSACryptoServiceProvider(new CspParameters(1)
            {
                Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey,
                KeyContainerName = keyContainer,
                KeyNumber = 2,
            });
    }

    public static void DeleteKeyFromContainer(string keyContainer, string providerName, int providerType)
    {
        RSACryptoServiceProvider provider = new RSACryptoServiceProvider(new CspParameters()
            {
                KeyContainerName = keyContainer,
                ProviderName = providerName,
                ProviderType = providerType,
            });
        // Turning persistence off before Clear removes the key from the named container instead of
        // only releasing the provider.
        provider.PersistKeyInCsp = false;
        provider.Clear();
    }

    public static byte[] ReadKeyFile(string fileName)
    {
        FileStream stream = null;
        try
        {
            stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The whole file is read in one call, with its length cast to int.
            return new BinaryReader(stream).ReadBytes((int)stream.Length);
        }
        catch (Exception ex)
        {
            // Any failure to open or read is rethrown as InvalidOperationException, with a message
            // built from the file name and the original message.
            throw new InvalidOperationException(string.Format("\u0043\u0061\u006E\u206F\u0074\u0020\u006C\u006F\u0061\u0064\u0020\u006B\u0065\u0079\u0020\u0028\u0025\u0031\u0029\u003A\u0020\u0025\u0032\u002E", fileName, ex.Message));
        }
        finally
        {
            // The finally block closes the stream on both success and failure.
            if (stream != null)
                stream.Close();
        }
    }

    private static RSACryptoServiceProvider ImportKeyBlob(byte[] keyBlob)
    {
        if (keyBlob == null)
            throw new ArgumentNullException("keyBlob");

        RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
        provider.ImportCspBlob(keyBlob);
        return provider;
    }
}
