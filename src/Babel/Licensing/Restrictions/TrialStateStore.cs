/*
 * Keeps a per-user record of first run, last run and run count for a given name, so that use over
 * time can be tracked. The constructor calls LoadTime, which reads the record if its file exists,
 * advances it through UpdateRuntime and writes it back. The record is kept in isolated storage
 * under a file name derived from the given name. That same file name is the salt from which
 * GetEncrypter builds the DES key and IV used by both WriteTime and ReadTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal sealed class TrialStateStore
{
    private StoredState _metaData;
    /// <summary>
    /// Set when an existing record cannot be read for a reason other than an IOException.
    /// </summary>
    private Boolean _accessError = false;
    /// <summary>
    /// Set by UpdateRuntime when the stored times are out of order or lie in the future.
    /// </summary>
    private Boolean _isCheated;

    public TrialStateStore(String name)
    {
        if (name == null)
            throw new ArgumentNullException(StringDecoder.DecryptString("hk2ZShQ2XGBh2kwAVukavQ==", 58029));

        _metaData = new StoredState();

        LoadTime(name);
    }

    public DateTime FirstRunTime => _metaData.FirstRun;

    public DateTime LastRunTime => _metaData.LastRun;

    public Int32 RunCount => _metaData.Count;

    private void LoadTime(String name)
    {
        var fileName = String.Format(StringDecoder.DecryptString("u4Ici3qk0YDbl03W3XjCs9VXwzK0MVCeamg=", 59298), ByteUtilities.ComputeGuid(name));

        var storage = IsolatedStorageFile.GetUserStoreForAssembly();

        try
        {
            if (new List<String>(storage.GetFileNames(StringDecoder.DecryptString("vSFU59+AHHBQx5GdJWXkHQ==", 60045))).Contains(fileName))
            {
                try
                {
                    // A read failure skips both the update and the write, so an unreadable file is
                    // left as it is.
                    _metaData = ReadTime(fileName, storage);
                }
                catch (IOException)
                {
                    throw;
                }
                catch (Exception)
                {
                    _accessError = true;
                    return;
                }
            }

            //Update timestamp
            UpdateRuntime();

            // Runs even when UpdateRuntime flagged cheating, so the raised count is saved but
            // LastRun is not moved.
            WriteTime(fileName, storage);
        }
        finally
        {
            storage?.Dispose();
        }
    }

    private void UpdateRuntime()
    {
        // The count rises before the checks, so flagged runs are counted too.
        _metaData.Count += 1;

        var minCreationTime = _metaData.FirstRun.Ticks;
        var maxRunTime = _metaData.LastRun.Ticks;
        if (minCreationTime > maxRunTime)
        {
            _isCheated = true;
            return;
        }

        var now = DateTime.UtcNow;

        //Check the time hasn't been messed about with.
        if (_metaData.FirstRun > now)
        {
            _isCheated = true;
            return;
        }
        if (_metaData.LastRun > now)
        {
            _isCheated = true;
            return;
        }

        _metaData.LastRun = now;
    }

    private static DESCryptoServiceProvider GetEncrypter(String salt)
    {
        var cryptoProvider = new DESCryptoServiceProvider();
        var saltBytes = Encoding.ASCII.GetBytes(salt);
        // DES uses a 64-bit block, so the IV is the first 8 ASCII bytes of the salt.
        cryptoProvider.IV = saltBytes.Take(cryptoProvider.BlockSize / 8).ToArray();

        var keyLength = cryptoProvider.LegalKeySizes[0].MinSize / 8;
        // Truncates or zero-pads the salt to the 8-byte minimum DES key length.
        Array.Resize(ref saltBytes, keyLength);

        for (var i = 0; i < saltBytes.Length; i++)
        {
            // saltBytes[0] is rewritten first, and later bytes use that new value. For example,
            // the salt "AB" gives a first byte of 2*65-5*65 = -195, which wraps to 61. The second
            // byte is then 2*66-5*61 = -173, which wraps to 83 when the cast is unchecked.
            saltBytes[i] = (Byte)((2 * saltBytes[i]) - (5 * saltBytes[0]));
        }

        cryptoProvider.Key = saltBytes;

        return cryptoProvider;
    }

    private void WriteTime(String fileName, IsolatedStorageFile storage)
    {
        var provider = GetEncrypter(fileName);
        using var s = new IsolatedStorageFileStream(fileName, FileMode.Create, FileAccess.ReadWrite, storage);
        using var cstream = new CryptoStream(s, provider.CreateEncryptor(), CryptoStreamMode.Write);
        using var writer = new BinaryWriter(cstream);
        // Writes 20 plain bytes in this order, and ReadTime must read them back in the same order.
        // Disposing the streams flushes the final encrypted block.
        writer.Write(_metaData.FirstRun.ToBinary());
        writer.Write(_metaData.LastRun.ToBinary());
        writer.Write(_metaData.Count);
    }

    private StoredState ReadTime(String fileName, IsolatedStorageFile storage)
    {
        var meta = new StoredState();
        var provider = GetEncrypter(fileName);
        using var s = new IsolatedStorageFileStream(fileName, FileMode.Open, FileAccess.Read, storage);
        using var cstream = new CryptoStream(s, provider.CreateDecryptor(), CryptoStreamMode.Read);
        using var reader = new BinaryReader(cstream);
        meta.FirstRun = DateTime.FromBinary(reader.ReadInt64());
        meta.LastRun = DateTime.FromBinary(reader.ReadInt64());
        meta.Count = reader.ReadInt32();
        return meta;
    }

    private sealed class StoredState
    {
        /// <summary>
        /// Time of the first run.
        /// </summary>
        public DateTime FirstRun;

        /// <summary>
        /// Time of the latest run.
        /// </summary>
        public DateTime LastRun;

        /// <summary>
        /// The number of times this library has been run.
        /// </summary>
        public Int32 Count;

        /// <summary>
        /// Initialises a new instance of the <see cref="StoredState"/> class.
        /// </summary>
        public StoredState()
        {
            // A new record has equal first and last times, so it passes the ordering check in
            // UpdateRuntime.
            FirstRun = LastRun = DateTime.UtcNow;
        }
    }
}
