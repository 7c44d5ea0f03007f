/*
 * Collects operating-system and hardware details about the current machine through WMI queries,
 * and declares the kernel32 interop that sits beside them. SystemInfoProvider runs a fresh query
 * on every property read and caches nothing. The single-value string properties keep only the
 * first row returned and give an empty string when there are no rows. The array properties pass
 * every row through, and the numeric ones fall back to zero when a query yields nothing or throws.
 * NativeMethods pairs the native imports with helpers that turn a Win32 error code into an HRESULT
 * or a readable message.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;

internal sealed class SystemInfoProvider : Babel.Licensing.ISystemInformation
{
	/// <summary>
	/// This is the one shared instance, built in the static constructor. The class holds no fields,
	/// so every caller gets the same live answers.
	/// </summary>
	public static readonly Babel.Licensing.ISystemInformation Instance;

	public string OperatingSystem
	{
		get
		{
			// The loop runs at most once. It returns the first caption when the array has any
			// entries and otherwise falls through to the empty string. Every single-value string
			// property below follows the same pattern.
			string[] array = WmiQuery.QueryProperties("SELECT Caption FROM Win32_OperatingSystem", "Caption");
			while (true)
			{
				string[] array2 = array;
				if (array2.Length > 0)
				{
					return array2[0];
				}
				break;
			}
			return string.Empty;
		}
	}

	public string SystemName
	{
		get
		{
			string[] array = WmiQuery.QueryProperties("SELECT Name FROM Win32_ComputerSystem", "Name");
			while (true)
			{
				string[] array2 = array;
				if (array2.Length > 0)
				{
					return array2[0];
				}
				break;
			}
			return string.Empty;
		}
	}

	public string SystemManufacturer
	{
		get
		{
			string[] array = WmiQuery.QueryProperties("SELECT Manufacturer FROM Win32_ComputerSystem", "Manufacturer");
			while (true)
			{
				string[] array2 = array;
				if (array2.Length != 0)
				{
					return array2[0];
				}
				break;
			}
			return string.Empty;
		}
	}

	public string SystemProductName
	{
		get
		{
			string[] array = WmiQuery.QueryProperties("SELECT Model FROM Win32_ComputerSystem", "Model");
			while (true)
			{
				string[] array2 = array;
				if (array2.Length != 0)
				{
					return array2[0];
				}
				break;
			}
			return string.Empty;
		}
	}

	public long TotalPhysicalMemory
	{
		get
		{
			// Any exception from the query or the conversion is swallowed, so an unavailable WMI
			// service or an unconvertible value reads as 0 instead of failing the caller.
			try
			{
				using IEnumerator<Dictionary<string, object>> enumerator = WmiQuery.QueryObjects("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem").GetEnumerator();
				while (enumerator.MoveNext())
				{
					// This returns on the first row. Convert.ToInt64 turns a null into 0 and
					// parses numeric strings, so the WMI value need not already be a long.
					return Convert.ToInt64(enumerator.Current["TotalPhysicalMemory"]);
				}
			}
			catch (Exception)
			{
			}
			return 0L;
		}
	}

	public long AvailablePhysicalMemory => 0L;

	/// <summary>
	/// This measures the managed heap of this process, not machine memory. Passing false means
	/// reading it never triggers a garbage collection.
	/// </summary>
	public long CurrentMemoryUsage => GC.GetTotalMemory(forceFullCollection: false);

	public int ProcessorCount
	{
		get
		{
			try
			{
				using IEnumerator<Dictionary<string, object>> enumerator = WmiQuery.QueryObjects("SELECT NumberOfProcessors FROM Win32_ComputerSystem").GetEnumerator();
				while (enumerator.MoveNext())
				{
					return Convert.ToInt32(enumerator.Current["NumberOfProcessors"]);
				}
			}
			catch (Exception)
			{
			}
			return 0;
		}
	}

	public int LogicalProcessorCount
	{
		get
		{
			try
			{
				using IEnumerator<Dictionary<string, object>> enumerator = WmiQuery.QueryObjects("SELECT NumberOfLogicalProcessors FROM Win32_ComputerSystem").GetEnumerator();
				while (enumerator.MoveNext())
				{
					return Convert.ToInt32(enumerator.Current["NumberOfLogicalProcessors"]);
				}
			}
			catch (Exception)
			{
			}
			return 0;
		}
	}

	public string ProcessorId
	{
		get
		{
			// On a machine with several processors WMI can return one row per processor, and only
			// the first row's value is kept.
			string[] array = WmiQuery.QueryProperties("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
			while (true)
			{
				string[] array2 = array;
				if (array2.Length > 0)
				{
					return array2[0];
				}
				break;
			}
			return string.Empty;
		}
	}

	public string ProcessorName
	{
		get
		{
			string[] array = WmiQuery.QueryProperties("SELECT Name FROM Win32_Processor", "Name");
			while (true)
			{
				string[] array2 = array;
				if (array2.Length > 0)
				{
					return array2[0];
				}
				break;
			}
			return string.Empty;
		}
	}

	public string ProcessorType
	{
		get
		{
			string[] array = WmiQuery.QueryProperties("SELECT processorType FROM Win32_Processor", "processorType");
			while (true)
			{
				string[] array2 = array;
				if (array2.Length > 0)
				{
					return array2[0];
				}
				break;
			}
			return string.Empty;
		}
	}

	public string ProcessorArchitecture
	{
		get
		{
			string[] array = WmiQuery.QueryProperties("SELECT Architecture FROM Win32_Processor", "Architecture");
			while (true)
			{
				string[] array2 = array;
				if (array2.Length > 0)
				{
					return array2[0];
				}
				break;
			}
			return string.Empty;
		}
	}

	public string[] ProcessorFeatures => WmiQuery.QueryProperties("SELECT Caption FROM Win32_Processor", "Caption");

	/// <summary>
	/// Only adapters with IP enabled are queried, and the array holds one entry per matching
	/// adapter, possibly none.
	/// </summary>
	public string[] EthernetCards => WmiQuery.QueryProperties("SELECT MacAddress FROM Win32_NetworkAdapterConfiguration WHERE IpEnabled=True", "MacAddress");

	public string[] DiskSerialNumbers => WmiQuery.QueryProperties("SELECT SerialNumber FROM Win32_DiskDrive", "SerialNumber");

	/// <summary>
	/// The DriveType filter limits which logical disks contribute, and each matching disk adds one
	/// entry.
	/// </summary>
	public string[] VolumeSerialNumbers => WmiQuery.QueryProperties("SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DriveType=3", "VolumeSerialNumber");

	public string MotherboardSerialNumber
	{
		get
		{
			string[] array = WmiQuery.QueryProperties("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
			while (true)
			{
				string[] array2 = array;
				if (array2.Length > 0)
				{
					return array2[0];
				}
				break;
			}
			return string.Empty;
		}
	}

	public string BiosSerialNumber
	{
		get
		{
			string[] array = WmiQuery.QueryProperties("SELECT SerialNumber FROM Win32_ComputerSystemProduct", "SerialNumber");
			while (true)
			{
				string[] array2 = array;
				if (array2.Length > 0)
				{
					return array2[0];
				}
				break;
			}
			return string.Empty;
		}
	}

	public IDictionary<string, object> DisplayProperties
	{
		get
		{
			using IEnumerator<Dictionary<string, object>> enumerator = WmiQuery.QueryObjects("SELECT * FROM Win32_DesktopMonitor").GetEnumerator();
			while (enumerator.MoveNext())
			{
				// This returns the full property set of the first monitor row. When there are no
				// rows, it returns an empty dictionary rather than null.
				return enumerator.Current;
			}
			return new Dictionary<string, object>();
		}
	}

	static SystemInfoProvider()
	{
		Instance = new SystemInfoProvider();
	}
}

/// <summary>
/// SuppressUnmanagedCodeSecurity skips the runtime's unmanaged-code permission stack walk, so these
/// calls are not checked on each invocation.
/// </summary>
[SuppressUnmanagedCodeSecurity]
[HostProtection(SecurityAction.LinkDemand, MayLeakOnAbort = true)]
internal static class NativeMethods
{
	/// <summary>
	/// The struct is filled in place. NativeSystemInfo's field order and sizes must match the
	/// native SYSTEM_INFO layout, or every field after a mismatch reads the wrong bytes.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern void GetSystemInfo(ref NativeSystemInfo systemInfo);

	/// <summary>
	/// A failed call returns IntPtr.Zero. Because SetLastError is set, the error code can then be
	/// read with Marshal.GetLastWin32Error.
	/// </summary>
	[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	internal static extern IntPtr CreateFileMapping(IntPtr hFile, IntPtr lpAttributes, int flProtect, uint dwMaximumSizeLow, uint dwMaximumSizeHigh, string lpName);

	[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	internal static extern IntPtr OpenFileMapping(int dwDesiredAccess, bool bInheritHandle, string lpName);

	[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	internal static extern bool FlushViewOfFile(IntPtr lpBaseAddress, IntPtr dwNumberOfBytesToFlush);

	[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	internal static extern IntPtr MapViewOfFile(IntPtr hMapFile, int dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, IntPtr dwNumberOfBytesToMap);

	[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
	internal static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

	[DllImport("kernel32.dll", SetLastError = true)]
	internal static extern bool CloseHandle(IntPtr handle);

	/// <summary>
	/// This copies length bytes with no bounds checks, so both pointers must cover at least that
	/// many valid bytes.
	/// </summary>
	[DllImport("kernel32.dll")]
	internal static extern void RtlMoveMemory(IntPtr destination, IntPtr source, uint length);

	[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
	internal static extern int FormatMessage(int dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, StringBuilder lpBuffer, int nSize, IntPtr Arguments);

	/// <summary>
	/// The Win32 code is ORed into a fixed failure-HRESULT prefix; for example, error 5 becomes
	/// 0x80070005. This is only meaningful for codes that fit in the low 16 bits.
	/// </summary>
	internal static int MakeHResult(int error)
	{
		return -2147024896 | error;
	}

	internal static string GetWin32ErrorMessage(int error)
	{
		StringBuilder stringBuilder = new StringBuilder(512);
		// FormatMessage returns 0 when it cannot produce text, and the code is then shown as hex
		// instead; for example, error 1234 yields "0x4D2".
		if (FormatMessage(12800, IntPtr.Zero, error, 0, stringBuilder, stringBuilder.Capacity, IntPtr.Zero) == 0)
		{
			return "0x" + error.ToString("X");
		}
		return stringBuilder.ToString();
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct NativeSystemInfo
	{
		/// <summary>
		/// These four bytes cover the native architecture word and its reserved word. Keeping them
		/// as one int keeps PageSize at the correct offset.
		/// </summary>
		internal int OemId;

		internal int PageSize;

		/// <summary>
		/// This field and the next two are pointer-sized, so the struct's size differs between
		/// 32-bit and 64-bit processes. Using IntPtr keeps the layout correct in both.
		/// </summary>
		internal IntPtr MinimumApplicationAddress;

		internal IntPtr MaximumApplicationAddress;

		internal IntPtr ActiveProcessorMask;

		internal int NumberOfProcessors;

		internal int ProcessorTypeCode;

		internal int AllocationGranularity;

		internal short ProcessorLevel;

		internal short ProcessorRevision;
	}
}
