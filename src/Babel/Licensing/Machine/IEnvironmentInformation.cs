using System;

namespace Babel.Licensing {
	/// <summary>
	/// Facts about the running application that restrictions check: its name, its instances,
	/// the virtual machine it may run in and a rolled back clock.
	/// </summary>
	public interface IEnvironmentInformation {
		Boolean IsVirtualEnvironment { get; }
		Boolean IsSystemClockRollback { get; }
		String ApplicationName { get; }
		Int32 InstanceCount { get; }
		/// <summary>
		/// EnvironmentInformation returns the context's name, or an empty string for a null
		/// context.
		/// </summary>
		String GetLicenseUsageMode(ILicenseContext context);
	}
}
