using System;

namespace Babel.Licensing {
	/// <summary>
	/// The hardware components a <see cref="HardwareId"/> is computed from.
	/// </summary>
	[Flags]
	public enum HardwareComponents {
		/// <summary>
		/// Bit flags, combined with |. All values must fit in one byte, because HardwareId stores
		/// the set in a single key byte.
		/// </summary>
		Cpu = 1,
		Motherboard = 2,
		Bios = 4,
		LogicalHardDrive = 8,
		VolumeSerialNumber = 16,
		NetworkInterface = 32
	}
}
