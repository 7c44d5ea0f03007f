using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Babel.Licensing {
	/// <summary>
	/// The running application as licensing sees it: its name, when it started and how many instances of it run.
	/// The instances are counted in shared memory; where that does not open, <see cref="InstanceCount"/> throws and callers count processes instead.
	/// </summary>
	internal static class LicenseClock {
		#region Fields

		private static readonly String applicationName;
		private static readonly DateTime applicationStartupTime;
		private static readonly SharedValue<Int32> instances;

		#endregion

		/// <summary>
		/// Runs once, on first use of any member, and fixes name, start time and counter for the
		/// life of the AppDomain.
		/// </summary>
		static LicenseClock() {
			Assembly entry = Assembly.GetEntryAssembly();
			// The entry assembly is null under an unmanaged host, and Location is empty for an
			// assembly loaded from bytes; both fall back to the AppDomain name.
			String location = entry != null ? entry.Location : null;
			applicationName = Path.GetFileNameWithoutExtension(String.IsNullOrEmpty(location) ? AppDomain.CurrentDomain.FriendlyName : location);

			// StartTime can throw when the process information is not accessible; then the time
			// this class is first touched stands in.
			try {
				applicationStartupTime = Process.GetCurrentProcess().StartTime.ToUniversalTime();
			}
			catch(Exception) {
				applicationStartupTime = DateTime.UtcNow;
			}

			// The counter is keyed by file name only, so two applications with the same name share
			// one count.
			SharedValue<Int32> shared = new SharedValue<Int32>("BabelLicenseClock." + applicationName);
			if(shared.TryOpen()) {
				instances = shared;
				instances.Value = instances.Value + 1;
				// instances stays null when TryOpen fails, which is what makes InstanceCount
				// throw; the count drops only when ProcessExit runs.
				AppDomain.CurrentDomain.ProcessExit += delegate {
					instances.Value = instances.Value - 1;
					instances.Dispose();
				};
			}
		}

		/// <summary>
		/// Gets the name of the running application (its entry assembly, without extension).
		/// </summary>
		public static String ApplicationName {
			get { return applicationName; }
		}

		/// <summary>
		/// Gets the UTC time the application started.
		/// </summary>
		public static DateTime ApplicationStartupTime {
			get { return applicationStartupTime; }
		}

		/// <summary>
		/// Gets the number of running instances of the application.
		/// </summary>
		/// <exception cref="InvalidOperationException">The shared memory that counts the instances is not available.</exception>
		public static Int32 InstanceCount {
			get {
				if(instances == null) {
					throw new InvalidOperationException("The shared instance counter is not available.");
				}
				return instances.Value;
			}
		}
	}
}
