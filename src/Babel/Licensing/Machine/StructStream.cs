using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Provides a <see cref="T:System.IO.Stream"/> implementation that ties it's internal storage to a memory-mapped extent.
/// </summary>
internal sealed class StructStream : Stream
{
	/// <summary>
	/// The <see cref="MappedFile"/> to which this class is bound.
	/// </summary>
	private MappedFile mmf;

	/// <summary>
	/// The current position within the memory stream.
	/// </summary>
	private long position;

	/// <summary>
	/// The marker for position zero.
	/// </summary>
	private long origin;

	/// <summary>
	/// Indicates whether this stream is open.
	/// </summary>
	private bool isOpen;

	/// <summary>
	/// Indicates whether this stream has read access.
	/// </summary>
	private bool canRead;

	/// <summary>
	/// Indicates whether this stream has write access.
	/// </summary>
	private bool canWrite;

	/// <summary>
	/// Initializes a new instance of the <see cref="StructStream"/> class that is bound to an existing <see cref="MappedFile"/>.
	/// </summary>
	/// <param name="mmf">
	/// The <see cref="MappedFile"/> to which the memory stream will be bound.
	/// </param>
	internal StructStream(MappedFile mmf)
	{
		if (mmf == null)
			throw new System.ArgumentNullException("mmf");

		this.SetBinding(mmf);
	}

	/// <summary>
	/// Gets a value indicating whether the current stream supports seeking.
	/// </summary>
	public override bool CanSeek
	{
		get
		{
			// Seeking is refused only after disposal.
			return this.isOpen;
		}
	}

	/// <summary>
	/// Gets or sets the current position within the memory stream.
	/// </summary>
	public override long Position
	{
		get
		{
			return this.position;
		}

		set
		{
			this.EnsureNotDisposed();

			while (true)
			{
				if (value < 0)
					throw new System.ArgumentOutOfRangeException("value");

				break;
			}

			// position takes the offset the mapped file reports back after the assignment rather
			// than the raw value.
			this.mmf.ViewOffset = value;
			this.position = this.mmf.ViewOffset;
		}
	}

	/// <summary>
	/// Indicates whether this stream has read access.
	/// </summary>
	public override bool CanRead
	{
		get
		{
			return this.isOpen && this.canRead;
		}
	}

	/// <summary>
	/// Indicates whether this stream has write access.
	/// </summary>
	public override bool CanWrite
	{
		get
		{
			return this.isOpen && this.canWrite;
		}
	}

	/// <summary>
	/// Gets the length of the stream's data.
	/// </summary>
	public override long Length
	{
		get
		{
			this.EnsureNotDisposed();
			return this.mmf.Length;
		}
	}

	/// <summary>
	/// Clears all buffers and writes pending data to the underlying file.
	/// </summary>
	public override void Flush()
	{
		this.EnsureNotDisposed();
		this.mmf.Flush();
	}

	/// <summary>
	/// Reads a block of bytes from the stream and writes the data in a given buffer.
	/// </summary>
	/// <param name="buffer">
	/// When this method returns, contains the byte array that was read.
	/// </param>
	/// <param name="offset">
	/// The offset in the given buffer at which to begin writing data read from the stream.
	/// </param>
	/// <param name="count">
	/// The number of bytes to be read from the stream.
	/// </param>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="buffer"/> is null.
	/// </exception>
	/// <exception cref="ArgumentOutOfRangeException">
	/// <paramref name="offset"/> or <paramref name="count"/> is negative.
	/// <para>- or -</para>
	/// <paramref name="offset"/> and <paramref name="count"/> describe a range that falls outside of the actual length of the <paramref name="buffer"/> array.
	/// </exception>
	public override int Read(byte[] buffer, int offset, int count)
	{
		this.EnsureNotDisposed();

		while (true)
		{
			if (buffer == null)
				throw new System.ArgumentNullException("buffer");

			if (offset < 0)
				throw new System.ArgumentOutOfRangeException("offset");

			if (count < 0 || buffer.Length - offset < count)
				throw new System.ArgumentOutOfRangeException("count");

			break;
		}

		// The mapped file may return fewer bytes than asked for; position moves by the number
		// actually read, and count 0 reads nothing.
		int read = this.mmf.Read(this.position, buffer, offset, count);
		this.position += read;
		return read;
	}

	/// <summary>
	/// Writes a block of bytes to the current stream using data from a buffer.
	/// </summary>
	/// <param name="buffer">
	/// The buffer containing data to write to the stream.
	/// </param>
	/// <param name="offset">
	/// The zero-based byte offset in <paramref name="buffer"/> at which to begin copying bytes to the current stream.
	/// </param>
	/// <param name="count">
	/// The number of bytes to be written to the current stream.
	/// </param>
	/// <exception cref="ArgumentException">
	/// The stream is not writable.
	/// </exception>
	/// <exception cref="ArgumentNullException">
	/// <paramref name="buffer"/> is null.
	/// </exception>
	/// <exception cref="ArgumentOutOfRangeException">
	/// <paramref name="offset"/> or <paramref name="count"/> is negative.
	/// <para>- or -</para>
	/// <paramref name="offset"/> and <paramref name="count"/> describe a range that falls outside of the actual length of the <paramref name="buffer"/> array.
	/// </exception>
	public override void Write(byte[] buffer, int offset, int count)
	{
		this.EnsureNotDisposed();

		while (true)
		{
			// The write check comes before the argument checks, so a read-only stream throws
			// ArgumentException even for a null buffer.
			if (!this.canWrite)
				throw new System.ArgumentException("The stream is not writable.");

			if (buffer == null)
				throw new System.ArgumentNullException("buffer");

			if (offset < 0)
				throw new System.ArgumentOutOfRangeException("offset");

			if (count < 0 || buffer.Length - offset < count)
				throw new System.ArgumentOutOfRangeException("count");

			break;
		}

		this.mmf.Write(this.position, buffer, offset, count);
		// Position moves by the full count; no short write is reported.
		this.position += count;
	}

	/// <summary>
	/// Reads an unmanaged value from the stream.
	/// </summary>
	/// <typeparam name="T">
	/// The type of value that will be read.
	/// </typeparam>
	/// <param name="offset">
	/// The offset into the stream at which the value will be read.
	/// </param>
	/// <param name="value">
	/// Receives the value.
	/// </param>
	/// <returns>
	/// The number of bytes read from the stream.
	/// </returns>
	/// <remarks>
	/// The current <see cref="Position"/> does not move.
	/// </remarks>
	public int ReadStruct<T>(long offset, out T value) where T : struct
	{
		this.EnsureNotDisposed();

		if (offset < 0L)
			throw new System.ArgumentOutOfRangeException("offset");

		// Marshal.SizeOf gives the unmanaged size, which can differ from the managed one; a T that
		// cannot be marshaled throws here.
		var size = Marshal.SizeOf(typeof(T));
		if (this.mmf.Length - offset < size)
			throw new System.ArgumentOutOfRangeException("offset");

		// The value is staged in an unmanaged buffer that the finally block always frees, even
		// when PtrToStructure throws.
		var ptr = Marshal.AllocHGlobal(size);

		try
		{
			this.mmf.ReadPointer(this.position, ptr, size);
			value = (T)Marshal.PtrToStructure(ptr, typeof(T));
		}
		finally
		{
			Marshal.FreeHGlobal(ptr);
		}

		return size;
	}

	/// <summary>
	/// Writes an unmanaged value to the stream.
	/// </summary>
	/// <typeparam name="T">
	/// The type of value that will be written.
	/// </typeparam>
	/// <param name="offset">
	/// The offset into the stream at which the value will be written.
	/// </param>
	/// <param name="value">
	/// The value to write.
	/// </param>
	/// <remarks>
	/// The current <see cref="Position"/> does not move.
	/// </remarks>
	public void WriteStruct<T>(long offset, ref T value) where T : struct
	{
		this.EnsureNotDisposed();

		if (!this.canWrite)
			throw new System.ArgumentException("The stream is not writable.");

		if (offset < 0)
			throw new System.ArgumentOutOfRangeException("offset");

		var size = Marshal.SizeOf(typeof(T));
		if (this.mmf.Length - offset < size)
			throw new System.ArgumentOutOfRangeException("offset");

		var ptr = Marshal.AllocHGlobal(size);

		try
		{
			Marshal.StructureToPtr(value, ptr, true);
			this.mmf.WritePointer(this.position, ptr, size);
		}
		finally
		{
			Marshal.FreeHGlobal(ptr);
		}
	}

	/// <summary>
	/// Sets the current stream position to a given value.
	/// </summary>
	/// <param name="offset">
	/// The new position within the stream. This is relative to the <paramref name="origin"/> parameters, and can be positive or negative.
	/// </param>
	/// <param name="origin">
	/// A value of type <see cref="T:System.IO.SeekOrigin"/> indicating the reference point used to obtain the new position.
	/// </param>
	/// <returns>
	/// A long value containing the new position within the memory stream.
	/// </returns>
	/// <exception cref="IOException">
	/// Seek operations would move the position before the beginning of the stream.
	/// </exception>
	/// <exception cref="ArgumentException">
	/// Invalid seek origin.
	/// </exception>
	public override long Seek(long offset, SeekOrigin origin)
	{
		var position = default(long);

		this.EnsureNotDisposed();

		while (true)
		{
			switch (origin)
			{
				case SeekOrigin.Begin:
				{
					if (offset < 0)
						EnsureNotNegative();

					position = this.origin + offset;
					break;
				}

				case SeekOrigin.Current:
				{
					// All three origins reject a target before origin with IOException rather than
					// ArgumentOutOfRangeException.
					if (offset + this.position < this.origin)
						EnsureNotNegative();

					position = this.position + offset;
					break;
				}

				case SeekOrigin.End:
				{
					if (offset + this.mmf.Length < this.origin)
						EnsureNotNegative();

					// End counts from the mapped length, e.g. length 100 and offset -4 gives 96.
					position = this.mmf.Length + offset;
					break;
				}

				default:
				{
					throw new System.ArgumentException("Invalid seek origin.");
				}
			}

			break;
		}

		// ViewOffset is set before position, so if the mapped file rejects the offset the stream
		// keeps its old position.
		this.mmf.ViewOffset = position;
		this.position = position;
		return position;
	}

	/// <summary>
	/// Sets the length of the current stream to the specified value.
	/// </summary>
	/// <param name="value">
	/// The value at which to set the length.
	/// </param>
	public override void SetLength(long value)
	{
		this.EnsureNotDisposed();

		// The mapping has to be released before the underlying stream can change size; LeaveOpen
		// is forced on so that disposing the old map leaves the stream open, and the new map gets
		// the caller's original setting back.
		var leaveOpen = this.mmf.LeaveOpen;
		this.mmf.LeaveOpen = true;
		var stream = this.mmf.BaseStream;

		this.mmf.Dispose();
		stream.SetLength(value);
		this.mmf = new MappedFile(stream, leaveOpen);
	}

	/// <summary>
	/// Releases the unmanaged resources used by the <see cref="StructStream"/> and optionally releases the managed resources.
	/// </summary>
	/// <param name="disposing">
	/// Indicates whether managed resources should be disposed.
	/// </param>
	protected override void Dispose(bool disposing)
	{
		try
		{
			// isOpen clears first so every member throws ObjectDisposedException from here on,
			// even if disposing the map fails.
			this.isOpen = false;

			while (disposing)
			{
				// A second Dispose finds mmf null and returns; the finally block still calls
				// base.Dispose.
				if (this.mmf == null)
					return;

				this.mmf.Dispose();
				this.mmf = null;
				break;
			}
		}
		finally
		{
			base.Dispose(disposing);
		}
	}

	/// <summary>
	/// Binds this stream to the specified <see cref="MappedFile"/> and takes over its access rights and offset.
	/// </summary>
	/// <param name="mmf">
	/// The <see cref="MappedFile"/> to which the memory stream will be bound.
	/// </param>
	private void SetBinding(MappedFile mmf)
	{
		// Read and write rights come from bits 4 and 2 of the mapped file's access value and are
		// fixed here at bind time.
		this.mmf = mmf;
		this.canRead = (mmf.Access & 4) != 0;
		this.canWrite = (mmf.Access & 2) != 0;
		this.position = this.mmf.ViewOffset;
		// origin is the view offset at bind time; Seek with Begin counts from it, so offset 0 maps
		// to wherever the view started, not to byte 0 of the file.
		this.origin = this.position;
		this.isOpen = true;
	}

	/// <summary>
	/// Ensures the current memory stream has not been disposed.
	/// </summary>
	/// <exception cref="ObjectDisposedException">
	/// The current memory stream has been disposed.
	/// </exception>
	private void EnsureNotDisposed()
	{
		// CanRead, CanWrite and CanSeek do not go through this check; after disposal they report
		// false instead of throwing.
		if (!this.isOpen)
			throw new System.ObjectDisposedException(null);
	}

	/// <summary>
	/// Throws <see cref="IOException"/>.
	/// </summary>
	/// <exception cref="IOException">
	/// Seek operations would move the position before the beginning of the stream.
	/// </exception>
	private static void EnsureNotNegative()
	{
		throw new System.IO.IOException("An attempt was made to move the stream position or length beyond the beginning of the stream.");
	}
}
