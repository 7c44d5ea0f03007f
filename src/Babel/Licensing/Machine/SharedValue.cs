using System;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Allows sharing of program settings between apps.
/// </summary>
/// <typeparam name="T0">the type of the value to store.</typeparam>
internal sealed class SharedValue<T0> : IDisposable where T0 : struct
{
    private readonly Int32 _bufferSize;
    private readonly String _imgName;
    private Mutex _mutex;
    private StructStream _unmanagedSharedMemory;

    /// <summary>
    /// Initialises a new instance of the <see cref="SharedValue{T0}"/> class.
    /// </summary>
    /// <param name="imgName">The unique name of the memory mapped address space.</param>
    /// <remarks>Must be a unique name to the program.</remarks>
    public SharedValue(String imgName)
    {
        if (imgName == null)
            throw new ArgumentNullException(StringDecoder.DecryptString("2BWPyrd4B9mdAl0x41GPlw==", 61139));
        _imgName = imgName;
        _bufferSize = Marshal.SizeOf(typeof(T0));
    }

    /// <summary>
    /// Dispose the memory mapping.
    /// </summary>
    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Opens or creates a Interprocess Communication (IPC) handle for the shared memory.
    /// </summary>
    /// <returns><c>True</c> if successful otherwise <c>False</c>.</returns>
    public Boolean TryOpen()
    {
        try
        {
            var unmanagedSharedMemory = MappedFile.Create(_imgName, _bufferSize);

            _mutex = new Mutex(false, _imgName + StringDecoder.DecryptString("gyVkUpjT/4EcC2AqkNvMDg==", 62872));

            _unmanagedSharedMemory = new StructStream(unmanagedSharedMemory);

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Close the interprocess communication handle for the shared memory.
    /// </summary>
    public void Release()
    {
        if (_unmanagedSharedMemory != null)
        {
            _unmanagedSharedMemory.Dispose();
        }

        if (_mutex != null)
        {
            _mutex.Close();
        }
    }

    /// <summary>
    /// Gets or sets the value of type <code>T0</code> stored in the shared memory.
    /// </summary>
    /// <value>The <code>T0</code>.</value>
    public T0 Value
    {
        get
        {
            _unmanagedSharedMemory.ReadStruct<T0>(0, out var sharedvalue);

            return sharedvalue;
        }
        set
        {
            _mutex.WaitOne();
            try
            {
                _unmanagedSharedMemory.WriteStruct<T0>(0, ref value);
            }
            finally
            {
                _mutex.ReleaseMutex();
            }
        }
    }
}
