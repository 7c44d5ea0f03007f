// Stands in for the WMI classes (Win32_*) the code queries: each instance is read from this Linux machine's facts
// (/etc/os-release, the host name, /proc/cpuinfo, /proc/meminfo, /sys/class/dmi/id/*, /sys/class/net/*,
// /sys/block/*, /proc/self/mounts with statvfs). A fact that cannot be read leaves its property null.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal static class LinuxFacts
    {
        internal sealed class WmiClass
        {
            internal WmiClass(Func<IEnumerable<Dictionary<string, object>>> rows, params string[] properties)
            {
                Rows = rows;
                Properties = properties;
            }

            internal string[] Properties { get; }

            internal Func<IEnumerable<Dictionary<string, object>>> Rows { get; }
        }

        /// <summary>
        /// Each class carries only the properties listed here, far fewer than the real WMI class
        /// has.
        /// </summary>
        internal static readonly Dictionary<string, WmiClass> Classes = new Dictionary<string, WmiClass>(StringComparer.OrdinalIgnoreCase)
        {
            { "Win32_OperatingSystem", new WmiClass(OperatingSystem, "Caption", "Version", "CSName") },
            { "Win32_ComputerSystem", new WmiClass(ComputerSystem, "Name", "Manufacturer", "Model", "NumberOfProcessors", "NumberOfLogicalProcessors", "TotalPhysicalMemory") },
            { "Win32_Processor", new WmiClass(Processors, "ProcessorId", "Name", "Caption", "Manufacturer", "Architecture", "ProcessorType", "NumberOfLogicalProcessors") },
            { "Win32_NetworkAdapterConfiguration", new WmiClass(NetworkAdapters, "Description", "MACAddress", "IPEnabled") },
            { "Win32_DiskDrive", new WmiClass(DiskDrives, "DeviceID", "Model", "SerialNumber", "Size") },
            { "Win32_LogicalDisk", new WmiClass(LogicalDisks, "DeviceID", "FileSystem", "DriveType", "VolumeSerialNumber") },
            { "Win32_BaseBoard", new WmiClass(BaseBoard, "Manufacturer", "SerialNumber", "Version") },
            { "Win32_ComputerSystemProduct", new WmiClass(ComputerSystemProduct, "Name", "Vendor", "SerialNumber", "UUID") },
            { "Win32_DesktopMonitor", new WmiClass(DesktopMonitors, "DeviceID", "Name", "ScreenWidth", "ScreenHeight") },
        };

        private static IEnumerable<Dictionary<string, object>> OperatingSystem()
        {
            Dictionary<string, string> release = KeyValues(Read("/etc/os-release"), '=');
            // Caption and Version hold the distribution's name and the kernel release, not the
            // Windows product name and build number that WMI gives.
            yield return Row(
                "Caption", Get(release, "PRETTY_NAME") ?? Get(release, "NAME"),
                "Version", Read("/proc/sys/kernel/osrelease"),
                "CSName", HostName());
        }

        private static IEnumerable<Dictionary<string, object>> ComputerSystem()
        {
            List<Dictionary<string, string>> cpus = CpuInfo();
            string memTotal = Get(KeyValues(Read("/proc/meminfo"), ':'), "MemTotal");
            Match kb = Regex.Match(memTotal ?? string.Empty, @"^(\d+)\s*kB$");
            yield return Row(
                "Name", HostName(),
                "Manufacturer", Dmi("sys_vendor"),
                "Model", Dmi("product_name"),
                "NumberOfProcessors", (uint)Math.Max(1, cpus.Select(c => Get(c, "physical id")).Distinct().Count()),
                "NumberOfLogicalProcessors", (uint)cpus.Count,
                "TotalPhysicalMemory", kb.Success ? (object)(ulong.Parse(kb.Groups[1].Value) * 1024UL) : null);
        }

        private static IEnumerable<Dictionary<string, object>> Processors()
        {
            // one instance for each physical package, as WMI gives one for each socket
            foreach (var package in CpuInfo().GroupBy(c => Get(c, "physical id") ?? "0"))
            {
                Dictionary<string, string> cpu = package.First();
                string vendor = Get(cpu, "vendor_id");
                bool x86 = vendor != null;
                string[] idKeys = x86
                    ? new[] { "vendor_id", "cpu family", "model", "stepping" }
                    : new[] { "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision" };
                string caption = x86
                    ? string.Format("{0} Family {1} Model {2} Stepping {3}", vendor == "AuthenticAMD" ? "AMD64" : "Intel64", Get(cpu, "cpu family"), Get(cpu, "model"), Get(cpu, "stepping"))
                    : string.Format("ARMv{0} Family {0} Model {1} Revision {2}", Get(cpu, "CPU architecture"), Hex(Get(cpu, "CPU part")), Get(cpu, "CPU revision"));
                // ProcessorId joins the cpuinfo identity fields with dashes, unlike WMI's sixteen
                // hex digits from CPUID. Hex strips only a "0x" prefix, so x86 fields stay
                // decimal: vendor GenuineIntel, family 6, model 158, stepping 10 give
                // "GenuineIntel-6-158-10".
                yield return Row(
                    "ProcessorId", string.Join("-", idKeys.Select(k => Hex(Get(cpu, k))).Where(v => v != null)),
                    "Name", Get(cpu, "model name") ?? Get(cpu, "Processor") ?? caption,
                    "Caption", caption,
                    "Manufacturer", vendor ?? Get(cpu, "CPU implementer"),
                    "Architecture", Architecture(),
                    "ProcessorType", (ushort)3, // Central Processor
                    "NumberOfLogicalProcessors", (uint)package.Count());
            }
        }

        private static IEnumerable<Dictionary<string, object>> NetworkAdapters()
        {
            foreach (string dir in Entries("/sys/class/net"))
            {
                if (Read(Path.Combine(dir, "type")) == "772") // loopback
                    continue;
                string mac = Read(Path.Combine(dir, "address"));
                yield return Row(
                    "Description", Path.GetFileName(dir),
                    "MACAddress", mac == null || mac.Trim('0', ':').Length == 0 ? null : mac.ToUpperInvariant(),
                    "IPEnabled", Read(Path.Combine(dir, "operstate")) == "up");
            }
        }

        private static IEnumerable<Dictionary<string, object>> DiskDrives()
        {
            // a block device with a device link is a drive; loop, zram and device-mapper ones are not
            foreach (string dir in Entries("/sys/block").Where(d => Directory.Exists(Path.Combine(d, "device"))))
            {
                string size = Read(Path.Combine(dir, "size"));
                // DeviceID is a Linux device path such as "/dev/sda", not WMI's
                // "\\.\PHYSICALDRIVE0" form. Size counts the sysfs size in 512-byte sectors, so
                // 1000215216 sectors give 512110190592 bytes.
                yield return Row(
                    "DeviceID", "/dev/" + Path.GetFileName(dir),
                    "Model", Read(Path.Combine(dir, "device/model")) ?? Read(Path.Combine(dir, "device/vendor")),
                    "SerialNumber", Read(Path.Combine(dir, "serial")) ?? Read(Path.Combine(dir, "device/serial")) ?? Read(Path.Combine(dir, "device/wwid")),
                    "Size", size == null ? null : (object)(ulong.Parse(size) * 512UL));
            }
        }

        private static IEnumerable<Dictionary<string, object>> LogicalDisks()
        {
            // the root file system (as C: on Windows) and every file system on a block device
            var seen = new HashSet<string>();
            foreach (string[] mount in (Read("/proc/self/mounts") ?? string.Empty).Split('\n').Select(l => l.Split(' ')).Where(m => m.Length > 2))
            {
                if ((mount[1] != "/" && !mount[0].StartsWith("/dev/")) || !seen.Add(mount[1]))
                    continue;
                string removable = Read("/sys/class/block/" + Path.GetFileName(mount[0]) + "/removable");
                // DeviceID is a mount point such as "/" rather than a drive letter like WMI's
                // "C:". DriveType is only 2 (removable) or 3 (local disk), so WMI's network and
                // CD-ROM types never appear.
                yield return Row(
                    "DeviceID", mount[1],
                    "FileSystem", mount[2],
                    "DriveType", removable == "1" ? 2u : 3u,
                    "VolumeSerialNumber", FileSystemId(mount[1]));
            }
        }

        private static IEnumerable<Dictionary<string, object>> BaseBoard()
        {
            yield return Row("Manufacturer", Dmi("board_vendor"), "SerialNumber", Dmi("board_serial"), "Version", Dmi("board_version"));
        }

        private static IEnumerable<Dictionary<string, object>> ComputerSystemProduct()
        {
            yield return Row("Name", Dmi("product_name"), "Vendor", Dmi("sys_vendor"), "SerialNumber", Dmi("product_serial"), "UUID", Dmi("product_uuid"));
        }

        private static IEnumerable<Dictionary<string, object>> DesktopMonitors()
        {
            foreach (string dir in Entries("/sys/class/drm").Where(d => Read(Path.Combine(d, "status")) == "connected"))
            {
                Match mode = Regex.Match(Read(Path.Combine(dir, "modes")) ?? string.Empty, @"^(\d+)x(\d+)");
                yield return Row(
                    "DeviceID", Path.GetFileName(dir),
                    "Name", Path.GetFileName(dir),
                    "ScreenWidth", mode.Success ? (object)uint.Parse(mode.Groups[1].Value) : null,
                    "ScreenHeight", mode.Success ? (object)uint.Parse(mode.Groups[2].Value) : null);
            }
        }

        private static Dictionary<string, object> Row(params object[] pairs)
        {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pairs.Length; i += 2)
                row[(string)pairs[i]] = pairs[i + 1];
            return row;
        }

        private static string Read(string path)
        {
            try
            {
                string text = File.ReadAllText(path).Trim();
                return text.Length == 0 ? null : text;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static string[] Entries(string directory)
        {
            try
            {
                string[] entries = Directory.GetFileSystemEntries(directory);
                Array.Sort(entries, StringComparer.Ordinal);
                return entries;
            }
            catch (IOException)
            {
                return new string[0];
            }
        }

        private static string Dmi(string name) => Read("/sys/class/dmi/id/" + name);

        private static string HostName() => Read("/proc/sys/kernel/hostname") ?? Read("/etc/hostname");

        private static string Get(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) && value.Length > 0 ? value : null;
        }

        private static string Hex(string value) => value != null && value.StartsWith("0x") ? value.Substring(2).ToUpperInvariant() : value;

        private static Dictionary<string, string> KeyValues(string text, char separator)
        {
            var values = new Dictionary<string, string>();
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                int at = line.IndexOf(separator);
                if (at > 0)
                    values[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim().Trim('"');
            }
            return values;
        }

        private static List<Dictionary<string, string>> CpuInfo()
        {
            return Regex.Split(Read("/proc/cpuinfo") ?? string.Empty, @"\n\s*\n")
                .Select(block => KeyValues(block, ':'))
                .Where(block => block.ContainsKey("processor"))
                .ToList();
        }

        private static ushort Architecture()
        {
            switch (RuntimeInformation.OSArchitecture)
            {
                case System.Runtime.InteropServices.Architecture.X86: return 0;
                case System.Runtime.InteropServices.Architecture.Arm: return 5;
                case System.Runtime.InteropServices.Architecture.Arm64: return 12;
                default: return 9; // x64
            }
        }

        [DllImport("libc", EntryPoint = "statvfs", SetLastError = true)]
        private static extern int StatVfs(string path, byte[] buffer);

        private static string FileSystemId(string mountPoint)
        {
            // f_fsid follows f_bsize, f_frsize and six block/file counts, each an unsigned long
            byte[] buffer = new byte[256];
            try
            {
                if (StatVfs(mountPoint, buffer) != 0)
                    return null;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return null;
            }
            // the two words of the id, as `stat -f` shows them
            int at = IntPtr.Size == 8 ? 64 : 32;
            // In a 64-bit process the eight preceding fields take 8 × 8 = 64 bytes, and the id
            // comes out as 16 hex digits. WMI's VolumeSerialNumber has 8, which only a 32-bit
            // process (offset 32) returns here.
            return BitConverter.ToUInt32(buffer, at).ToString("X8") + (IntPtr.Size == 8 ? BitConverter.ToUInt32(buffer, at + 4).ToString("X8") : string.Empty);
        }
    }
}
