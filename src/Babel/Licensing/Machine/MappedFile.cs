/*
 * Gives random read and write access to a Windows file mapping by keeping one mapped view at a
 * time and moving it on demand. The mapping is either over an open FileStream or created with no
 * file stream. Constructors read the system allocation granularity, then create or open the
 * mapping handle, then map a first view. Every read, write and pointer copy goes through
 * CalcViewOffset, which calls MapChunk to remap the view when the range falls outside it and may
 * shorten the count at the mapping's end. Dispose unmaps the view, closes the mapping handle and
 * closes the stream unless LeaveOpen is set.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

#pragma warning disable 1591

// An efficient, memory-mapped file using the Windows API and 64-bit addressing.
internal sealed class MappedFile : IDisposable
{
    /// <summary>
    /// File offset and size in bytes of the current view; both are reset to zero when the view is
    /// unmapped.
    /// </summary>
    private long start;
    private int length;
    /// <summary>
    /// Total size of the mapping, fixed at creation; views are clamped so they never extend past
    /// it.
    /// </summary>
    private long capacity;
    /// <summary>
    /// View starts are rounded down to a multiple of this value, and the alignment math assumes it
    /// is a power of two.
    /// </summary>
    private int allocationGranularity;

    /// <summary>
    /// Base address of the current view, or zero when none is mapped; each copy adds a
    /// view-relative offset to it.
    /// </summary>
    private IntPtr Buffer;
    private FileStream fileStream;
    private string path;

    private IntPtr hFile;
    private int access;
    private bool leaveOpen;

    // Retrieve the file stream associated with this file.
    public FileStream BaseStream
    {
        get { return fileStream; }
    }
    public int Access
    {
        get { return access; }
    }
    public bool LeaveOpen
    {
        get { return leaveOpen; }
        set { leaveOpen = value; }
    }
    public long ViewOffset
    {
        get { return start; }
        // Maps a view at the new offset, reusing the current view size as the requested length;
        // setting the current start does nothing.
        set
        {
            if ((value < 0) || (value >= capacity))
                throw new ArgumentOutOfRangeException("value");

            if (start == value) return;

            MapChunk(value, length);
        }
    }
    public long Length
    {
        get { return capacity; }
    }

    public static MappedFile Create(string path, long length)
    {
        // Creates a mapping with write access and no FileStream, so BaseStream stays null.
        return new MappedFile(path, 2, length);
    }

    public MappedFile(string path, int access, long capacity)
    {
        if (path == null)
            throw new ArgumentNullException("path");

        ReadAllocationGranularity();
        // The handle wrapper has ownsHandle false, so disposing it closes nothing; the path
        // argument is passed as the mapping name.
        this.MapFile(new SafeFileHandle(new IntPtr(-1), false), access, path, capacity);
        // Maps a first granularity-sized chunk so Buffer is valid before any read or write.
        MapChunk(0L, allocationGranularity);
    }

    public MappedFile(FileStream fs, bool leaveOpen)
        : this(fs, null, leaveOpen)
    {
    }

    public MappedFile(FileStream fs, string path, bool leaveOpen)
    {
        if (fs == null)
            throw new ArgumentNullException("fs");

        long length = fs.Length;
        if (length == 0)
            throw new ArgumentNullException("fs", "Uninitialized memory stream.");

        // Read access is always requested, and the write flag is added only for a writable stream;
        // MapFile derives page protection from that flag.
        int access = 4;
        if (fs.CanWrite)
            access |= 2;

        fileStream = fs;

        this.leaveOpen = leaveOpen;

        ReadAllocationGranularity();
        MapFile(fs.SafeFileHandle, access, path, fileStream.Length);
        // The first view covers the stream's current position, aligned down to the granularity.
        MapChunk(fs.Position, allocationGranularity);
    }
    ~MappedFile()
    {
        // Finalization releases only the native view and mapping; the FileStream is not touched on
        // this path.
        Dispose(false);
    }

    private void ReadAllocationGranularity()
    {
        NativeMethods.NativeSystemInfo info = default(NativeMethods.NativeSystemInfo);
        NativeMethods.GetSystemInfo(ref info);
        allocationGranularity = info.AllocationGranularity;
    }

    public void Write(long offset, byte[] array, int index, int count)
    {
        // CalcViewOffset may remap and reduce count when the range runs past the mapping's end, so
        // only the reduced count is copied.
        int bufOffset = CalcViewOffset(offset, ref count);
        CopyIn(bufOffset, array, index, count);
    }

    public void WritePointer(long offset, IntPtr buffer, int length)
    {
        int bufOffset = CalcViewOffset(offset, ref length);
        NativeMethods.RtlMoveMemory(new IntPtr(Buffer.ToInt64() + bufOffset), buffer, (uint)length);
    }

    public int Read(long offset, byte[] array, int index, int count)
    {
        int moffset = CalcViewOffset(offset, ref count);
        // Returns the possibly reduced count, which is smaller than requested near the end of the
        // mapping.
        return CopyOut(moffset, array, index, count);
    }

    public int ReadPointer(long offset, IntPtr ptr, int count)
    {
        int mapOffset = CalcViewOffset(offset, ref count);
        NativeMethods.RtlMoveMemory(ptr, new IntPtr(Buffer.ToInt64() + mapOffset), (uint)count);
        return count;
    }

    public void Flush()
    {
        this.FlushOut();
    }

    private void Dispose(bool disposing)
    {
        // The stream is closed only on an explicit Dispose with LeaveOpen false; the native
        // mapping is released on both paths.
        if (disposing && (fileStream != null) && !leaveOpen)
            this.fileStream.Close();

        this.CloseMapping();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void CopyIn(int offset, byte[] buffer, int index, int count)
    {
        Marshal.Copy(buffer, index, new IntPtr(Buffer.ToInt64() + (long)offset), count);
    }

    private int CopyOut(int offset, byte[] buffer, int index, int count)
    {
        Marshal.Copy(new IntPtr(Buffer.ToInt64() + offset), buffer, index, count);
        return count;
    }

    private void MapFile(SafeFileHandle handle, int access, string path, long length)
    {
        this.access = access;
        this.path = path ?? string.Empty;
        this.capacity = length;

        // Page protection follows the write bit of access, so a read-only stream gets a read-only
        // mapping.
        int protection = (access & 2) == 2 ? 4 : 2;
        // The 64-bit size is split into 32-bit halves; for 0x140000000 bytes, high is 1 and low is
        // 0x40000000.
        uint sizeHigh = (uint)(length >> 32);
        uint sizeLow = (uint)(length & 0xffffffffL);

        int retries = 10;
        int waitTime = 10;
        while (true)
        {
            hFile = NativeMethods.CreateFileMapping(handle.DangerousGetHandle(), IntPtr.Zero, protection, sizeHigh, sizeLow, path);
            if (hFile != IntPtr.Zero)
            {
                break;
            }

            // Only error code 5 falls back to opening an existing mapping by name; any other
            // failure is thrown as an IOException.
            int errorCode = Marshal.GetLastWin32Error();
            if (errorCode != 5)
            {
                throw new IOException(NativeMethods.GetWin32ErrorMessage(errorCode), NativeMethods.MakeHResult(errorCode));
            }

            hFile = NativeMethods.OpenFileMapping(access, false, path);
            if (hFile != IntPtr.Zero)
            {
                break;
            }

            errorCode = Marshal.GetLastWin32Error();
            // Only error code 2 leads to a retry, with waits doubling from 10 ms.
            if (errorCode != 2)
            {
                throw new IOException(NativeMethods.GetWin32ErrorMessage(errorCode), NativeMethods.MakeHResult(errorCode));
            }

            Thread.Sleep(waitTime);
            waitTime *= 2;

            // The check runs after each sleep with retries going from 10 down to 0, so there are
            // at most 11 sleeps totaling 10+20+...+10240 = 20470 ms.
            if (retries-- <= 0)
            {
                break;
            }
        }

        // Reached only when the retries run out, since every other loop exit either holds a handle
        // or throws.
        if (hFile == IntPtr.Zero)
            throw new InvalidOperationException("Invalid handle, mapping failed.");
    }

    private int CalcViewOffset(long position, ref int count)
    {
        // Remaps only when the range starts before the view or ends past it; a range already
        // inside the view reuses it.
        if (position < this.start || (position + count > (this.start + this.length)))
        {
            count = this.MapChunk(position, count);
        }
        // After a remap, start is at or below position, so the result is a non-negative offset
        // into Buffer.
        return (int)(position - this.start);
    }

    private long AlignDown(long offset, int alignment)
    {
        // Clears the low bits: 70000 with alignment 65536 gives 65536.
        return offset & ~(alignment - 1);
    }

    private long AlignUp(long offset, int alignment)
    {
        // Rounds up to the next multiple: 4564 with alignment 65536 gives 65536, and an exact
        // multiple is unchanged.
        return (offset + alignment - 1L) & ~(alignment - 1);
    }

    private int MapChunk(long offset, int length)
    {
        if (offset > this.capacity)
            throw new ArgumentOutOfRangeException("offset");

        if (length < 0)
            throw new ArgumentOutOfRangeException("length");

        if (this.hFile == IntPtr.Zero)
            throw new InvalidOperationException();

        // The old view is released first, so if MapViewOfFile fails no view stays mapped and
        // Buffer is zero.
        this.UnmapView();

        // With granularity 65536, offset 70000 and length 100, viewStart is 65536, delta is 4464
        // and viewSize is AlignUp(4564) = 65536.
        long viewStart = AlignDown(offset, this.allocationGranularity);
        int delta = (int)(offset - viewStart);
        int viewSize = (int)AlignUp(length + delta, this.allocationGranularity);
        long available = this.capacity - viewStart;
        // Near the end, the view is cut to the bytes left and the returned length shrinks with it;
        // with capacity 100000 in that example, available is 34464 and length becomes 30000.
        if (viewSize > available)
        {
            viewSize = (int)available;
            length = viewSize - delta;
        }

        uint offsetHigh = (uint)(viewStart >> 32);
        uint offsetLow = (uint)(viewStart & 0xffffffffL);

        this.Buffer = NativeMethods.MapViewOfFile(this.hFile, this.access, offsetHigh, offsetLow, new IntPtr(viewSize));
        if (this.Buffer == IntPtr.Zero)
        {
            int errorCode = Marshal.GetLastWin32Error();
            throw new IOException(NativeMethods.GetWin32ErrorMessage(errorCode), NativeMethods.MakeHResult(errorCode));
        }

        this.start = viewStart;
        this.length = viewSize;

        return length;
    }
    private void UnmapView()
    {
        if (this.Buffer == IntPtr.Zero)
        {
            return;
        }

        if (!NativeMethods.UnmapViewOfFile(this.Buffer))
        {
            int errorCode = Marshal.GetLastWin32Error();
            throw new IOException(NativeMethods.GetWin32ErrorMessage(errorCode), NativeMethods.MakeHResult(errorCode));
        }

        this.Buffer = IntPtr.Zero;
        this.start = 0L;
        this.length = 0;
    }

    private void FlushOut()
    {
        // A size of zero flushes the whole current view.
        if (!NativeMethods.FlushViewOfFile(this.Buffer, new IntPtr(0)))
        {
            int errorCode = Marshal.GetLastWin32Error();
            throw new IOException(NativeMethods.GetWin32ErrorMessage(errorCode), NativeMethods.MakeHResult(errorCode));
        }
    }

    private void CloseMapping()
    {
        // The view is unmapped before the handle is closed; later calls return early once both are
        // zero.
        this.UnmapView();

        if (this.hFile == IntPtr.Zero)
        {
            return;
        }

        if (!NativeMethods.CloseHandle(this.hFile))
        {
            int errorCode = Marshal.GetLastWin32Error();
            throw new IOException(NativeMethods.GetWin32ErrorMessage(errorCode), NativeMethods.MakeHResult(errorCode));
        }

        this.hFile = IntPtr.Zero;
    }
}
