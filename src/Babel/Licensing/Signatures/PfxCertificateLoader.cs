using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using System.Security;

/// <summary>
/// Loads the RSA private key used to sign license rights.  
/// The key is taken from a named key container, from a key file or 
/// from a PFX/PKCS#12 file that is imported into a temporary store. 
/// </summary>        
internal sealed class PfxCertificateLoader : IDisposable
{      
    public PfxCertificateLoader()
    {
    }

    /// <summary>
    /// Cleanly dispose of the outstanding contexts. 
    /// </summary>
    ~PfxCertificateLoader()
    {
        Dispose(false);
    }

    /// <summary>
    /// Dispose of this reference handler. 
    /// </summary>
    public void Dispose()
    {
        // Finalization is suppressed first because the finalizer's Dispose(false) does nothing;
        // the key container is removed only through this call.
        GC.SuppressFinalize(this);         
        Dispose(true);
    }       

    /// <summary>
    /// Remove the key container created by the PFX import. 
    /// </summary>
    /// <param name="disposing"></param>
    private void Dispose(bool disposing)
    {            
        // The finalizer path returns here, so a loader that is never disposed leaves the imported
        // key container in place.
        if (!disposing) return; 
        // _csp is set only after a PFX import, so keys read from a named container or a plain key
        // file are never deleted here.
        if (_csp == null) return; 
        KeyFileReader.DeleteKeyFromContainer(ContainerName, ProviderName, (int)ProviderType);
    }

    /// <summary>
    /// Name of the key container holding the private key. 
    /// </summary>
    public string ContainerName
    {
        get { return _containerName; }
    }

    /// <summary>
    /// Name of the cryptographic provider holding the private key. 
    /// </summary>
    public string ProviderName
    {
        get { return _providerName;  }
    }

    /// <summary>
    /// Type of the cryptographic provider holding the private key. 
    /// </summary>
    public uint ProviderType
    {
        get { return _providerType;  }
    }

    /// <summary>
    /// Access the imported certificate.  
    /// </summary>
    public X509Certificate2 Certificate
    {
        get { return _cert;  }
    }

    /// <summary>
    /// Access the RSA Service Provider. 
    /// </summary>
    /// <param name="keyFile"></param>
    /// <param name="keyContainer"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    public RSACryptoServiceProvider GetRsaProvider(
        string keyFile,
        string keyContainer, 
        SecureString password
        )
    {
        // This implementation supports three methods of retrieving the 
        // RSA service provider.  First, a named key container.  Then, 
        // if the file is not a PFX/P12 file, the key file itself, or 
        // thirdly a PFX/P12 file which is imported with its password. 

        if (!string.IsNullOrEmpty(keyContainer))
            return KeyFileReader.GetKeyFromContainer(keyContainer); 

        // With no container name, a key file path is required.
        if (string.IsNullOrEmpty(keyFile))
            throw new ArgumentException(@"If a store name is specified, a PFX/PKCS#12 or PEM file is required.");

        // Only a ".pfx" extension, compared case-insensitively, takes the import path; every other
        // extension, ".p12" included, goes to KeyFileReader.GetPrivateKey.
        if (Path.GetExtension(keyFile).Equals(@".pfx", StringComparison.OrdinalIgnoreCase) == false)
            return KeyFileReader.GetPrivateKey(keyFile);

        // The password is checked only for the PFX path; other key files are read without it.
        if (password == null)
            throw new ArgumentException(@"If a PEM / PVK file is specified, a password is required.");

        ReadPfxFileIntoStore(keyFile, password);
        // Setting _csp is what makes Dispose delete the container created by the import.
        _csp = (RSACryptoServiceProvider)Certificate.PrivateKey;

        return _csp; 
    }
    
    /// <summary>
    /// Imports the PFX file into a temporary certificate store and takes 
    /// the first certificate that carries private key information. 
    /// </summary>
    /// <param name="keyFile"></param>
    /// <param name="password"></param>
    private void ReadPfxFileIntoStore(
        string keyFile, 
        SecureString password
        )
    {
        CryptDataBlob blob = new CryptDataBlob();
        byte[] pfxData = KeyFileReader.ReadKeyFile(keyFile);

        blob.Size = pfxData.Length;
        blob.Data = Marshal.AllocHGlobal(pfxData.Length);
        Marshal.Copy(pfxData, 0, blob.Data, pfxData.Length);

        if(PFXIsPFXBlob(ref blob) == false)
            throw new InvalidOperationException(
                string.Format(@"File {0} is not a valid PFX/PKCS#12 file.", keyFile)
                );

        // The password is copied to unmanaged Unicode memory only for the import call and is
        // zeroed and freed in the finally block below.
        IntPtr blobPassword = Marshal.SecureStringToCoTaskMemUnicode(password);
        IntPtr storeHandle = IntPtr.Zero;
        
        try
        {
            // The flags put the imported key in the current user's key set and mark it exportable.
            storeHandle = PFXImportCertStore(
                ref blob,
                blobPassword,
                CRYPT_EXPORTABLE | CRYPT_USER_KEYSET
                );

            // A zero handle means the import failed; SetLastError on the import declaration keeps
            // the Win32 error readable here.
            if(storeHandle == IntPtr.Zero)
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());                
        }
        finally
        {
            // Both unmanaged buffers are released whether the import succeeds or throws.
            Marshal.FreeHGlobal(blob.Data);
            Marshal.ZeroFreeCoTaskMemUnicode(blobPassword);
        }

        IntPtr nextCert = IntPtr.Zero;

        try
        {
            // CertEnumCertificatesInStore frees the context passed in as the previous one, so only
            // the last non-zero context needs freeing below.
            while((nextCert = CertEnumCertificatesInStore(storeHandle, 
                nextCert)) != IntPtr.Zero)
            {
                // The first call passes no buffer and only reports the required size; false means
                // the certificate has no key provider information and is skipped.
                uint propertySize = 0;
                    
                if(CertGetCertificateContextProperty(nextCert, 
                    CERT_KEY_PROV_INFO_PROP_ID, 
                    IntPtr.Zero, 
                    ref propertySize))
                {
                    IntPtr propertyData = Marshal.AllocHGlobal((int)propertySize);
                    try
                    {
                        // The continue still runs the inner finally, so propertyData is freed on
                        // this path too.
                        if(CertGetCertificateContextProperty(nextCert, 
                            CERT_KEY_PROV_INFO_PROP_ID, 
                            propertyData, 
                            ref propertySize) == false) continue;
                            CryptKeyProvInfo keyProvInfo = 
                                (CryptKeyProvInfo)Marshal.
                                PtrToStructure(propertyData, typeof(CryptKeyProvInfo));

                        // The first certificate with key provider information wins; later
                        // certificates in the file are ignored.
                        _containerName = keyProvInfo.ContainerName;
                        _providerName = keyProvInfo.ProviderName;
                        _providerType = keyProvInfo.ProviderType;
                        _keySpec = keyProvInfo.KeySpec;        
                        // X509Certificate2 keeps its own copy of the context, so nextCert can
                        // still be freed in the finally block.
                        _cert = new X509Certificate2(nextCert);
                        // Returning leaves nextCert non-zero, so the outer finally frees it and
                        // closes the store.
                        return; 
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(propertyData);
                    }
                }
            }
        }
        finally
        {
            // When enumeration runs to the end, nextCert is already zero and nothing is freed
            // here.
            if(nextCert != IntPtr.Zero)
                CertFreeCertificateContext(nextCert);
            if(storeHandle != IntPtr.Zero)
                CertCloseStore(storeHandle, 0);
        }
    }

    #region External API

    [ DllImport(@"crypt32.dll", SetLastError=true) ]
    public static extern bool CertCloseStore(IntPtr storeProvider, uint flags);

    [ DllImport(@"crypt32.dll", SetLastError=true) ]
    public static extern bool CertFreeCertificateContext(IntPtr certificateContext);

    [ DllImport(@"crypt32.dll", SetLastError=true) ]
    public static extern IntPtr CertEnumCertificatesInStore(IntPtr certificateStore, IntPtr prevCertContext);

    [ DllImport(@"crypt32.dll", SetLastError=true) ]
    public static extern bool CertGetCertificateContextProperty(IntPtr certificateContext, uint propertyId, 
        IntPtr propertyValue, ref uint propertySize);

    [ DllImport(@"crypt32.dll", SetLastError=true) ]
    public static extern IntPtr PFXImportCertStore(ref CryptDataBlob pfxData, IntPtr password, uint flags);

    [ DllImport(@"crypt32.dll", SetLastError=true) ]
    public static extern bool PFXIsPFXBlob(ref CryptDataBlob pfxData);

    /// <summary>
    /// Read with PtrToStructure from the property buffer, so field order and types must follow the
    /// native key provider info layout.
    /// </summary>
    public struct CryptKeyProvInfo
    {
        [ MarshalAs(UnmanagedType.LPWStr) ]
        public string ContainerName;
        [ MarshalAs(UnmanagedType.LPWStr) ]
        public string ProviderName;
        public uint ProviderType;
        public uint Flags;
        public uint ProvParamCount;
        public IntPtr ProvParams;
        public uint KeySpec;
    }

    /// <summary>
    /// Passed by reference to the PFX calls; the size must come before the data pointer.
    /// </summary>
    public struct CryptDataBlob
    {
        public int Size;
        public IntPtr Data;
    }
    #endregion

    #region PRIVATE DECLARATIONS

    private X509Certificate2 _cert;        
    private string _containerName; 
    private string _providerName;
    private uint _providerType; 
    private uint _keySpec; 
    private RSACryptoServiceProvider _csp;        

    #endregion

    //Constants from the Wincrypt API. 
    private const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
    private const uint CRYPT_EXPORTABLE = 0x00000001;
    private const uint CRYPT_USER_KEYSET = 0x00001000;
    private static uint DefaultPublicExponent = 65537;
}
