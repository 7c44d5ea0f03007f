/*
 * Turns the serial numbers and names of chosen hardware parts into a short machine key, and checks
 * such a key against this machine. The constructor checks the component flags and hashes the facts
 * once. ToMachineKey puts the flag byte in front of the digest and writes both as hex. IsValid
 * reads that byte back and hashes the same components again. Both paths share ComputeDigest, so a
 * key matches only where the same facts are reported.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Babel.Licensing {
	/// <summary>
	/// Identifies this machine by a digest of the chosen hardware components, as <see cref="ISystemInformation"/> reports them.
	/// The key holds the components it was computed from, so <see cref="IsValid"/> can compute it again.
	/// </summary>
	public sealed class HardwareId {
		#region Fields

		/// <summary>
		/// Only the first 9 of SHA-256's 32 bytes are kept, so a key carries 1 + 9 = 10 bytes,
		/// which is 20 hex digits.
		/// </summary>
		private const Int32 DigestLength = 9;
		private const HardwareComponents AllComponents = HardwareComponents.Cpu | HardwareComponents.Motherboard | HardwareComponents.Bios |
			HardwareComponents.LogicalHardDrive | HardwareComponents.VolumeSerialNumber | HardwareComponents.NetworkInterface;

		private readonly HardwareComponents components;
		private readonly Byte[] digest;

		#endregion

		/// <summary>
		/// Computes the hardware id of this machine from the given components.
		/// </summary>
		public HardwareId(HardwareComponents components) : this(components, SystemInfoProvider.Instance) {
		}

		internal HardwareId(HardwareComponents components, ISystemInformation systemInformation) {
			if(systemInformation == null) {
				throw new ArgumentNullException("systemInformation");
			}
			// The mask fails if it is zero or has a bit outside the six flags, so it always fits
			// in the single key byte that ToMachineKey writes.
			if(components == 0 || (components & ~AllComponents) != 0) {
				throw new ArgumentOutOfRangeException("components");
			}

			this.components = components;
			this.digest = ComputeDigest(components, systemInformation);
		}

		/// <summary>
		/// Returns the key in readable groups of <paramref name="tokenSize"/> characters.
		/// </summary>
		public String ToMachineKey(Int32 tokenSize) {
			Byte[] key = new Byte[1 + DigestLength];
			key[0] = (Byte)components;
			Array.Copy(digest, 0, key, 1, DigestLength);
			return KeyHelpers.ToReadableKey(new HexEncoding().Encode(key), tokenSize);
		}

		/// <summary>
		/// Returns true when the key was computed on this machine.
		/// </summary>
		public static Boolean IsValid(String key) {
			if(key == null) {
				throw new ArgumentNullException("key");
			}

			Byte[] data;
			// Hyphens and outer spaces are dropped before decoding, so the grouped form from
			// ToMachineKey is accepted. Anything that does not decode to exactly 10 bytes is not a
			// key of this machine.
			if(!HexEncoding.TryDecode(String.Join(String.Empty, key.Trim().Split('-')), out data) || data.Length != 1 + DigestLength) {
				return false;
			}

			HardwareComponents components = (HardwareComponents)data[0];
			if(components == 0 || (components & ~AllComponents) != 0) {
				return false;
			}

			Byte[] expected = ComputeDigest(components, SystemInfoProvider.Instance);
			Int32 diff = 0;
			// All nine bytes are compared and their differences ORed together, so the loop does
			// not stop at the first mismatch.
			for(Int32 i = 0; i < DigestLength; i++) {
				diff |= expected[i] ^ data[i + 1];
			}
			return diff == 0;
		}

		private static Byte[] ComputeDigest(HardwareComponents components, ISystemInformation system) {
			// Each chosen part adds one line such as name=VALUE;VALUE; in fixed order from Cpu to
			// NetworkInterface. For example, Cpu|Bios (5) gives a cpu line, then a bios line.
			StringBuilder facts = new StringBuilder();
			if((components & HardwareComponents.Cpu) != 0) {
				Append(facts, "cpu", system.ProcessorId, system.ProcessorName);
			}
			if((components & HardwareComponents.Motherboard) != 0) {
				Append(facts, "board", system.MotherboardSerialNumber, system.SystemManufacturer, system.SystemProductName);
			}
			if((components & HardwareComponents.Bios) != 0) {
				Append(facts, "bios", system.BiosSerialNumber);
			}
			if((components & HardwareComponents.LogicalHardDrive) != 0) {
				Append(facts, "disk", system.DiskSerialNumbers);
			}
			if((components & HardwareComponents.VolumeSerialNumber) != 0) {
				Append(facts, "volume", system.VolumeSerialNumbers);
			}
			if((components & HardwareComponents.NetworkInterface) != 0) {
				Append(facts, "net", system.EthernetCards);
			}

			using(SHA256 sha = SHA256.Create()) {
				Byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(facts.ToString()));
				Byte[] result = new Byte[DigestLength];
				Array.Copy(hash, result, DigestLength);
				return result;
			}
		}

		private static void Append(StringBuilder facts, String name, params String[] values) {
			// Values are sorted on a copy, so the order in which the system reports disks or cards
			// does not change the digest, and the caller's array is left as it is. Null becomes
			// empty, and trimming and upper-casing make spacing and case irrelevant.
			String[] sorted = (String[])values.Clone();
			Array.Sort(sorted, StringComparer.Ordinal);
			facts.Append(name).Append('=');
			foreach(String value in sorted) {
				facts.Append((value ?? String.Empty).Trim().ToUpperInvariant()).Append(';');
			}
			facts.Append('\n');
		}
	}
}
