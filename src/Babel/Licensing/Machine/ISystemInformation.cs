/*
 * Describes what the machine reports about itself. HardwareId hashes the processor, board, BIOS,
 * disk, volume and network values from it.
 */
using System;
using System.Collections.Generic;

namespace Babel.Licensing {
	/// <summary>
	/// Facts about the machine: operating system, processors, memory and the serial numbers of its hardware.
	/// </summary>
	public interface ISystemInformation {
		String OperatingSystem { get; }
		String SystemName { get; }
		String SystemManufacturer { get; }
		String SystemProductName { get; }
		Int64 TotalPhysicalMemory { get; }
		Int64 AvailablePhysicalMemory { get; }
		Int64 CurrentMemoryUsage { get; }
		Int32 ProcessorCount { get; }
		Int32 LogicalProcessorCount { get; }
		String ProcessorId { get; }
		String ProcessorName { get; }
		String ProcessorType { get; }
		String ProcessorArchitecture { get; }
		String[] ProcessorFeatures { get; }
		/// <summary>
		/// These array members may hold several values. HardwareId sorts them before hashing, so
		/// their order does not matter there.
		/// </summary>
		String[] EthernetCards { get; }
		String[] DiskSerialNumbers { get; }
		String[] VolumeSerialNumbers { get; }
		String MotherboardSerialNumber { get; }
		String BiosSerialNumber { get; }
		IDictionary<String, Object> DisplayProperties { get; }
	}
}
