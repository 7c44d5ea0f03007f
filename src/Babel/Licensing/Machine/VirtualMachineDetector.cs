/*
 * Decides once per process whether the code seems to run in a virtual machine, using WMI queries
 * through ManagementObjectSearcher. The static constructor calls Detect, which scans the items of
 * a first query and, depending on what it finds, also the items of a second query, setting bits 1,
 * 2, 4 or 8 in the shared flags field. IsVirtualMachine only reads that field and reports whether
 * any bit is set. Nothing ever clears flags, so the answer stays fixed after the first access.
 */
using System;
using System.Management;

/// <summary>
/// 虚拟机检测
/// </summary>
internal sealed class VirtualMachineDetector
{
    private const string PrimaryQuery = "PrimaryQuery";

    private const string PrimaryProperty = "PrimaryProperty";

    private const string FirstMarker = "first-marker";

    private const string SecondMarker = "second-marker";

    private const string ThirdMarker = "ThirdMarker";

    private const string SecondaryProperty = "SecondaryProperty";

    private const string SecondaryQuery = "SecondaryQuery";

    private const string DeviceProperty = "DeviceProperty";

    private const string DeviceMarker = "DeviceMarker";

    /// <summary>
    /// 检测到的标志
    /// </summary>
    private static int flags;

    /// <summary>
    /// The runtime runs this once, before the first access to IsVirtualMachine, so later changes to
    /// the machine are not seen.
    /// </summary>
    static VirtualMachineDetector()
    {
        Detect();
    }

    /// <summary>
    /// 是否运行于虚拟机中。
    /// </summary>
    public static bool IsVirtualMachine
    {
        // True if any of bits 1, 2, 4 or 8 was set; flags starts at zero, so an empty query result
        // gives false.
        get { return flags != 0; }
    }

    /// <summary>
    /// 查询系统信息并设置检测标志。
    /// </summary>
    private static void Detect()
    {
        // The empty catch swallows every failure, such as WMI being unavailable, and keeps
        // whatever bits were set before it; a failure before any match reads as not a virtual
        // machine.
        try
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(PrimaryQuery))
            {
                using (ManagementObjectCollection items = searcher.Get())
                {
                    // The loop stops at the first item that passes any test, and the tests run in
                    // order, so an item equal to FirstMarker sets only bit 1.
                    foreach (ManagementBaseObject item in items)
                    {
                        // The value is lowered before both comparisons; a null property makes
                        // ToString throw, and the catch below then ends detection.
                        string value = item[PrimaryProperty].ToString().ToLower();
                        if (value == FirstMarker)
                        {
                            flags |= 1;
                            break;
                        }
                        if (value.Contains(SecondMarker))
                        {
                            flags |= 2;
                            break;
                        }
                        // This test uses a second property and compares case-insensitively,
                        // without lowering.
                        if (ThirdMarker.Equals(item[SecondaryProperty].ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            flags |= 8;
                            break;
                        }
                    }
                }

                // The second query runs only when bit 1 was set, so bit 4 never appears without
                // bit 1.
                if ((flags & 1) != 0)
                {
                    using (ManagementObjectSearcher deviceSearcher = new ManagementObjectSearcher(SecondaryQuery))
                    {
                        using (ManagementObjectCollection devices = deviceSearcher.Get())
                        {
                            foreach (ManagementBaseObject device in devices)
                            {
                                // This substring test is case-sensitive, unlike the lowered tests
                                // above.
                                if (device[DeviceProperty].ToString().Contains(DeviceMarker))
                                {
                                    flags |= 4;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
        catch
        {
        }
    }
}
