using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Babel.Licensing {

	/// <summary>Fluent API for <see cref="ILicense"/>.</summary>
	public static class Licenseable {
		#region Assembly

		/// <summary>Add any assembly to the restricted assemblies of the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <returns>License that is working on</returns>
		public static T ForAnyAssembly<T>(this T license) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");

			// Clearing first means the wildcard replaces any specific assemblies instead of
			// sitting next to them.
			license.Assemblies.Clear();
			license.Assemblies.Add(XmlAssemblyDefinitions.WildCard);

			return license;
		}

		/// <summary>Add a reference to the specific assembly to the restricted assemblies.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="assembly">Assembly to be added to the restricted assemblies</param>
		/// <returns>License that is working on</returns>
		public static T ForAssembly<T>(this T license, Assembly assembly) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (assembly == null) throw new ArgumentNullException("assembly");

			/* register the assembly */
			license.Assemblies.Add(assembly.FullName);

			/* extract product information if available */
			var attribute = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false)
				as AssemblyProductAttribute[];

			// The Product is replaced only when the assembly carries AssemblyProductAttribute.
			// Otherwise any existing Product is left untouched.
			if (attribute != null && attribute.Length > 0) {
				// A fresh Product replaces the existing one, so an earlier Url or other values set
				// through ForProduct are dropped.
				var product = new Product();

				product.Name = attribute[0].Product;

				// The version comes from AssemblyFileVersionAttribute, not from the assembly
				// version in FullName, and stays unset when that attribute is absent.
				var version = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false)
					as AssemblyFileVersionAttribute[];

				if (version != null && version.Length > 0) product.Version = version[0].Version;

				var description = assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)
					as AssemblyDescriptionAttribute[];

				if (description != null && description.Length > 0) {
					product.Description = description[0].Description;
				}

				license.Product = product;
			}

			return license;
		}

		/// <summary>Add a reference to the specific named assembly to the restricted assemblies.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="fullName">Full name of the assembly to be added to the restricted assemblies</param>
		/// <returns>License that is working on</returns>
		public static T ForAssembly<T>(this T license, string fullName) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");

			// The FullName of the parsed identity is stored rather than the raw argument text.
			var assembly = AssemblyIdentity.Parse(fullName);

			/* register the assembly */
			license.Assemblies.Add(assembly.FullName);

			return license;
		}

		#endregion

		#region License data

		/// <summary>Add an identification to the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="id">Identification to be assigned to the license</param>
		/// <returns>License that is working on</returns>
		public static T WithId<T>(this T license, string id) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			// Only null is rejected; an empty id is stored as is.
			if (id == null) throw new ArgumentNullException("id");

			license.Id = id;

			return license;
		}

		/// <summary>Generate a new identification for the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="prefix">Optional prefix for the id</param>
		/// <returns>License that is working on</returns>
		public static T WithUniqueId<T>(this T license, string prefix = "") where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			// Null is rejected, but the empty default is allowed.
			if (prefix == null) throw new ArgumentNullException("prefix");

			// The length argument grows with the prefix. For example, "lic" passes 8 and the
			// default empty prefix passes 5.
			license.Id = IdGenerator.Create(prefix, prefix.Length + 5);

			return license;
		}

		/// <summary>Add a type to the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="type">Type to be assigned to the license</param>
		/// <returns>License that is working on</returns>
		public static T WithType<T>(this T license, string type) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (type == null) throw new ArgumentNullException("type");

			license.Type = type;

			return license;
		}
		#endregion

		#region Copy

		/// <summary>Copies the data, assemblies, fields, features and restrictions of another license into the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="other">License to copy from</param>
		/// <returns>License that is working on</returns>
		public static T CopyFrom<T>(this T license, T other) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (other == null) throw new ArgumentNullException("other");

			license.Id = other.Id;
			license.IssueDate = other.IssueDate;
			license.ExpireDate = other.ExpireDate;
			license.Type = other.Type;

			// Licensee, Product, fields, features and restrictions are copied into new objects so
			// the two licenses do not share mutable state. Assembly names are strings and are
			// added directly.
			license.Licensee = other.Licensee == null ? null : new Licensee(other.Licensee);

			// Each collection is cleared before copying, so the target's lists are replaced by the
			// source's, never merged.
			license.Assemblies.Clear();
			foreach (var assembly in other.Assemblies) {
				license.Assemblies.Add(assembly);
			}

			license.Product = other.Product == null ? null : new Product(other.Product);

			license.Fields.Clear();
			foreach (var field in other.Fields) {
				license.Fields.Add(new Field(field));
			}

			license.Features.Clear();
			foreach (var feature in other.Features) {
				license.Features.Add(new Feature(feature));
			}

			license.Restrictions.Clear();
			foreach (var restriction in other.Restrictions) {
				// Restrictions are cloned generically because they come in several subtypes,
				// unlike fields and features, which have copy constructors.
				license.Restrictions.Add(ObjectCloner.Clone<Restriction>(restriction));
			}

			return license;
		}

		#endregion

		#region Dates

		/// <summary>Add a issue date to the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="issueDate">Issue date for the license</param>
		/// <returns>License that is working on</returns>
		public static T IssuedAt<T>(this T license, DateTime? issueDate) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");

			// Null is allowed and clears the issue date.
			license.IssueDate = issueDate;

			return license;
		}

		/// <summary>Add the expiration date to the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="expireDate">Expiration</param>
		/// <returns>License that is working on</returns>
		public static T ExpiresAt<T>(this T license, DateTime? expireDate) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");

			// Null is allowed and clears the expiration date.
			license.ExpireDate = expireDate;

			return license;
		}

		/// <summary>Add the support expiration date to the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="expireDate">Support expiration date</param>
		/// <returns>License that is working on</returns>
		public static T SupportExpiresAt<T>(this T license, DateTime? expireDate) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");

			// Null clears the support expiration date; this date is kept separately from
			// ExpireDate.
			license.SupportExpireDate = expireDate;

			return license;
		}

		#endregion

		#region Licensee/Product

		/// <summary>Add the licensee of whom the license is for.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="name">Name of the licensee</param>
		/// <param name="contactInfo">Contact information of the licensee</param>
		/// <param name="company">Company of the licensee</param>
		/// <param name="url">Web site of the company or licensee</param>
		/// <param name="data">Embedded binary data for the licensee</param>
		/// <returns>License that is working on</returns>
		public static T LicensedTo<T>(this T license, string name, string contactInfo = null, string company = null,
			string url = null, byte[] data = null) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (name == null) throw new ArgumentNullException("name");

			// The existing Licensee object is reused when present. Every property below is still
			// overwritten, so optional arguments left out reset those values to null.
			var licensee = license.Licensee;
			if (licensee == null) {
				licensee = new Licensee();
				license.Licensee = licensee;
			}

			licensee.Name = name;
			licensee.Company = company;
			licensee.ContactInfo = contactInfo;
			licensee.Url = url;
			licensee.Data = data;

			return license;
		}

		/// <summary>Add the product information used for the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="name">Name of the product</param>
		/// <param name="version">Version of the product</param>
		/// <param name="description">Description of the product</param>
		/// <param name="url">Web site of the product</param>
		/// <returns>License that is working on</returns>
		public static T ForProduct<T>(this T license, string name, string version = null,
			string description = null, string url = null) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (name == null) throw new ArgumentNullException("name");

			// As with the licensee, the Product object is reused, but omitted version, description
			// and url overwrite earlier values with null.
			var product = license.Product;
			if (product == null) {
				product = new Product();
				license.Product = product;
			}

			product.Name = name;
			product.Version = version;
			product.Description = description;
			product.Url = url;

			return license;
		}

		#endregion

		#region Components

		/// <summary>Any component can use the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <returns>License that is working on</returns>
		public static T ForAnyComponent<T>(this T license) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");

			// The wildcard replaces all named components. WithComponents removes it again before
			// adding names.
			license.Components.Clear();
			license.Components.Add(XmlComponentDefinitions.WildCard);

			return license;
		}

		/// <summary>Ensure the license contains the references to the specified components.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="components">Names of the components to be added to the license</param>
		/// <returns>License that is working on</returns>
		public static T WithComponents<T>(this T license, params string[] components) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (components == null) throw new ArgumentNullException("components");

			/* remove if it contains the wild card */
			license.Components.Remove(XmlComponentDefinitions.WildCard);

			for(int i = 0; i < components.Length; i++) {
				var component = components[i];
				// Skips names already present, including repeats within the same array, so calling
				// this twice with the same names keeps one entry each.
				if (license.Components.Contains(component)) continue;
				license.Components.Add(component);
			}

			return license;
		}

		#endregion

		#region Fields

		/// <summary>Adds a new field with the specified key/value pair to the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="name">Name of the field to be added</param>
		/// <param name="value">Value to be assigned</param>
		/// <returns>License that is working on</returns>
		public static T WithField<T>(this T license, string name, string value) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (name == null) throw new ArgumentNullException("name");

			var field = license.Fields.FirstOrDefault(e => e.Name == name);
			// Names are compared with ==, so matching is ordinal and case-sensitive. For example,
			// "Seats" and "seats" are two different fields.
			if (field != null) throw new InvalidOperationException("Specified field already exists.");

			field = new Field(name, value);
			license.Fields.Add(field);

			return license;
		}

		/// <summary>Adds a new field with the specified key/value pair to the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="fields">Name of the field to be added</param>
		/// <returns>License that is working on</returns>
		public static T WithFields<T>(this T license, IDictionary<string, string> fields) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (fields == null) throw new ArgumentNullException("fields");

			// Each entry is checked just before it is added, so entries added before a clashing
			// name stay in the license when the exception is thrown.
			foreach(var kvp in fields) {
				if (license.Fields.FirstOrDefault(e => e.Name == kvp.Key) != null)
					throw new InvalidOperationException("Specified field already exists.");

				license.Fields.Add(new Field(kvp.Key, kvp.Value));
			}

			return license;
		}

		/// <summary>Adds a new field with the specified key/value pair to the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="fields">Name of the field to be added</param>
		/// <returns>License that is working on</returns>
		public static T WithFields<T>(this T license, params Field[] fields) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (fields == null) throw new ArgumentNullException("fields");

			// The check runs against the growing list, so two fields with the same name in one
			// call throw on the second. Fields added before that point are kept.
			foreach (var field in fields) {
				if (license.Fields.FirstOrDefault(e => e.Name == field.Name) != null)
					throw new InvalidOperationException("Specified field already exists.");

				// The caller's Field instance is stored without copying, so later changes to it
				// show up in the license. CopyFrom adds copies instead.
				license.Fields.Add(field);
			}

			return license;
		}

		#endregion

		#region Features

		/// <summary>Adds a feature to the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="name">Name of the features</param>
		/// <param name="description">Description of the feature</param>
		/// <param name="data">Embedded binary data containing the feature definition</param>
		/// <param name="expires">Optional date and time specifying when the feature is expiring</param>
		/// <param name="key">Optional key required to unlock the feature</param>
		/// <returns>License that is working on</returns>
		public static T WithFeature<T>(this T license, string name, string description, byte[] data,
			DateTime? expires = null, byte[] key = null) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (name == null) throw new ArgumentNullException("name");

			var feature = license.Features.FirstOrDefault(e => e.Name == name);
			// Feature names must be unique within the license; a duplicate throws instead of
			// replacing the existing feature.
			if (feature != null) throw new InvalidOperationException("Specified field already exists.");

			feature = new Feature(name);
			feature.Id = IdGenerator.Create("ftr", 5);
			feature.Description = description;
			feature.Data = data;
			feature.ExpireDate = expires;
			feature.Key = key;

			license.Features.Add(feature);

			return license;
		}

		/// <summary>Adds the specified feature to the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="feature">Feature to be added to the license</param>
		/// <returns>License that is working on</returns>
		public static T WithFeature<T>(this T license, Feature feature) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (feature == null) throw new ArgumentNullException("feature");

			if (license.Features.FirstOrDefault(e => e.Name == feature.Name) != null)
				throw new InvalidOperationException("Feature already exists.");

			license.Features.Add(feature);

			return license;
		}

		/// <summary>Adds the specified features to the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="features">Array of features</param>
		/// <returns>License that is working on</returns>
		public static T WithFeatures<T>(this T license, params Feature[] features) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (features == null) throw new ArgumentNullException("features");

			// As with fields, duplicates within the array throw on the second one, and features
			// added before the throw remain. Instances are stored as given.
			foreach(var feature in features) {
				if (license.Features.FirstOrDefault(e => e.Name == feature.Name) != null)
					throw new InvalidOperationException("Feature already exists.");

				license.Features.Add(feature);
			}

			return license;
		}

		#endregion

		#region Restrictions

		/// <summary>Ensure the license contains the restrictions specified.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="restrictions">Restrictions to be assigned to ensure</param>
		/// <returns>License that is working on</returns>
		public static T WithRestrictions<T>(this T license, params Restriction[] restrictions) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (restrictions == null) throw new ArgumentNullException("restrictions");

			// Uniqueness is by Name here, while the typed helpers look restrictions up by type.
			// This check also throws ArgumentException, unlike the InvalidOperationException used
			// for fields and features.
			foreach(var restriction in restrictions) {
				if (license.Restrictions.FirstOrDefault(e => e.Name == restriction.Name) != null)
					throw new ArgumentException("You cannot specify the same restriction multiple times.");

				license.Restrictions.Add(restriction);
			}

			return license;
		}

		#region Trial and Beta restrictions

		/// <summary>Define the license to be used for beta testers and allow re-validation of the license.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="recentChanges">Recent changes and additions done in the beta release</param>
		/// <param name="buildType">Defines the type of the beta build</param>
		/// <param name="expires">Optional expiration date</param>
		/// <returns>License that is working on</returns>
		public static T ForBetaTesters<T>(this T license, string recentChanges,
			string buildType = "", DateTime? expires = null) where T : ILicense {

			if (license == null) throw new ArgumentNullException("license");
			if (recentChanges == null) throw new ArgumentNullException("recentChanges");

			// Reuses an existing BetaRestriction. Passing no expiry sets ExpireDate to null,
			// clearing any earlier value.
			var restriction = license.Restriction<BetaRestriction>();

			restriction.RecentChanges = recentChanges;
			restriction.BuildType = buildType;
			restriction.ExpireDate = expires;

			return license;
		}

		/// <summary>
		/// Defines how long this license can be used at maximum up and until it must be re-validated with <c>ILicenseValidator</c>
		/// and requires the re-validated license to work.
		/// </summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="trialDays">Amount of days when this license is a required new validation</param>
		/// <returns>License that is working on</returns>
		public static T WithTrialDays<T>(this T license, int? trialDays) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			// GetValueOrDefault maps null to 0, so null passes this check and zero is allowed. For
			// example, -1 throws, 0 is stored as ExpireDays = 0, and null is skipped below.
			if (trialDays.GetValueOrDefault() < 0) throw new ArgumentOutOfRangeException("trialDays");

			// Null leaves any existing TrialRestriction untouched and does not create one. A value
			// creates the restriction if needed and overwrites ExpireDays.
			if (trialDays != null) license.Restriction<TrialRestriction>().ExpireDays = trialDays;

			return license;
		}

		/// <summary>
		/// Defines how long this license can be used at maximum by the assemblies included in this license
		/// up and until it must be re-validated with <c>ILicenseValidator</c> and requires the re-validated
		/// license to work.
		/// </summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="runTime">Optional run time after which this license is required to revalidate</param>
		/// <returns>License that is working on</returns>
		public static T WithTrialRunTime<T>(this T license, TimeSpan? runTime) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");

			// There is no range check here; any non-null TimeSpan, including zero or negative, is
			// stored. Null leaves the trial restriction as it is.
			if (runTime != null) license.Restriction<TrialRestriction>().RunTime = runTime;

			return license;
		}

		/// <summary>
		/// Defines how many concurrent instances of this license is allowed to be used by the assemblies included in this license
		/// up and until it must be re-validated with <c>ILicenseValidator</c> and requires the re-validated
		/// license to work.
		/// </summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="instanceCount">How many concurrent running instance before re-validation is required</param>
		/// <returns>License that is working on</returns>
		public static T WithMaximumRunningInstances<T>(this T license, int? instanceCount) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			// Lifted comparison: null < 1 is false, so null passes. 0 and negative values throw,
			// and 1 is the smallest accepted count.
			if (instanceCount < 1) throw new ArgumentOutOfRangeException("instanceCount");

			if (instanceCount != null) license.Restriction<TrialRestriction>().RunInstances = instanceCount;

			return license;
		}

		/// <summary>
		/// Defines how many times may the assemblies included in this license can run until
		/// re-validation is required again using <c>ILicenseValidator</c>.
		/// </summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="runCount">Number of times the licensed assemblies can run until re-validate</param>
		/// <returns>License that is working on</returns>
		public static T WithMaximumRunCount<T>(this T license, int? runCount) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			// Same lifted comparison as the instance count: null passes and anything below 1
			// throws.
			if (runCount < 1) throw new ArgumentOutOfRangeException("runCount");

			if (runCount != null) license.Restriction<TrialRestriction>().RunCount = runCount;

			return license;
		}

		#endregion

		#region Hardware restricted license

		/// <summary>Specifies that this license only can be used on the specified hardware key configuration.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="hardwareKey">Hardware key to be used</param>
		/// <returns>License that is working on</returns>
		public static T WithHardwareKey<T>(this T license, string hardwareKey) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (hardwareKey == null) throw new ArgumentNullException("hardwareKey");

			license.Restriction<HardwareRestriction>().HardwareKey = hardwareKey;

			return license;
		}

		#endregion

		#region Usage restrictions

		/// <summary>Restrict the usage of the license to be not used in any virtual environment.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <returns>License that is working on</returns>
		public static T NotForVirtualEnvironment<T>(this T license) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");

			// NotForVirtualEnvironment, UseOnlyAt and RestrictedToProcess all share one
			// UsageRestriction, so their settings combine on the same object.
			license.Restriction<UsageRestriction>().CanRunInVirtualEnvironment = false;

			return license;
		}

		/// <summary>Restrict the license to be only used within the specified usage name.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="usage">Name of the usage to be used for this license</param>
		/// <returns>License that is working on</returns>
		public static T UseOnlyAt<T>(this T license, string usage) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (usage == null) throw new ArgumentNullException("usage");

			license.Restriction<UsageRestriction>().Usage = usage;

			return license;
		}


		/// <summary>Restrict the license to only run in any of the specified process.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="process">Processes to add as a restriction</param>
		/// <returns>License that is working on</returns>
		public static T RestrictedToProcess<T>(this T license, params string[] process) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");
			if (process == null) throw new ArgumentNullException("process");

			var restriction = license.Restriction<UsageRestriction>();
			// The restriction is created above even when the array is empty; an empty array only
			// leaves ProcessList unchanged. Entries are joined with the platform newline, so {
			// "a", "b" } becomes "a\r\nb" on Windows and "a\nb" on Unix.
			if (process.Length != 0) restriction.ProcessList = string.Join(Environment.NewLine, process);

			return license;
		}

		#endregion

		/// <summary>Restrict the license to a specific domain.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="license">License that is working on</param>
		/// <param name="domain">Domain name</param>
		/// <param name="role">Role name</param>
		/// <returns>License that is working on</returns>
		public static T ToRestrictedDomain<T>(this T license, string domain, string role = null) where T : ILicense {
			if (license == null) throw new ArgumentNullException("license");

			// Null domain and role are accepted and stored, and the restriction is created either
			// way.
			var restriction = license.Restriction<DomainRestriction>();

			restriction.Domain = domain;
			restriction.Role = role;

			return license;
		}

		/// <summary>
		/// Get-or-create helper behind every typed restriction method. It returns the first
		/// existing restriction of type T1, so repeated fluent calls keep mutating that one object.
		/// Only when none exists does it create one, give it an id and append it. It therefore
		/// never adds a second T1 itself, though WithRestrictions can.
		/// </summary>
		private static T1 Restriction<T1>(this ILicense license) where T1 : Restriction, new () {
			// OfType also matches subclasses of T1, so a derived restriction already in the list
			// is reused instead of a new T1 being created.
			var restriction = license.Restrictions.OfType<T1>().FirstOrDefault();
			if (restriction != null) return restriction;

			/* create new restriction */
			restriction = new T1();
			restriction.Id = IdGenerator.Create("res", 5);

			/* add it to the license */
			license.Restrictions.Add(restriction);

			return restriction;
		}

		#endregion


		#region Validator helpers

		/// <summary>Returns a readable string from the license builder.</summary>
		/// <param name="builder">Builder that is working on</param>
		/// <param name="format">Optional format to be used</param>
		/// <returns>Readable license as string</returns>
		public static string ToReadableString(this ILicenseBuilder builder, string format = "") {
			if (builder == null) throw new ArgumentNullException("builder");

			// Readable output is optional for builders; only builders implementing
			// IReadableLicenseString support it.
			if (builder is IReadableLicenseString)
				return ((IReadableLicenseString) builder).ToReadableString(format);

			throw new ArgumentException("Specified builder do not support readable license strings.", "builder");
		}

		#endregion

		#region Builder

		/// <summary>Sign with the specified signature provider.</summary>
		/// <param name="license">License that is working on</param>
		/// <param name="signature">Signature to be used to sign the license</param>
		/// <returns>Builder that is working on</returns>
		public static ILicenseBuilder SignWith(this ILicense license, ISignatureProvider signature) {
			if (license == null) throw new ArgumentNullException("license");

			// Each call builds a fresh builder through Build, so the license is signed on its own
			// rather than added to an existing builder.
			var builder = Build(license);

			builder.SignatureProvider = signature;
			builder.Sign();

			return builder;
		}

		/// <summary>Sign with the specified signature provider using a string containing the public and private key.</summary>
		/// <param name="license">License that is working on</param>
		/// <param name="publicKey">Public key</param>
		/// <param name="privateKey">Private key to be used to sign the license</param>
		/// <returns>Builder that is working on</returns>
		public static ILicenseBuilder SignWithKeys(this ILicense license, string publicKey, string privateKey) {
			if (license == null) throw new ArgumentNullException("license");
			if (publicKey == null) throw new ArgumentNullException("publicKey");
			// Empty keys are rejected here, before any attempt to build a signature provider from
			// them.
			if (publicKey.Length == 0) throw new ArgumentException("publicKey");
			if (privateKey == null) throw new ArgumentNullException("privateKey");
			if (privateKey.Length == 0) throw new ArgumentException("privateKey");

			var signature = ECDsaSignature.FromKeys(publicKey, privateKey);

			return SignWith(license, signature);
		}

		/// <summary>Validate the license using the specified signature provider.</summary>
		/// <param name="license">License that is working on</param>
		/// <param name="signature">Signature to be used to sign the license</param>
		/// <returns>Builder that is working on</returns>
		public static ILicenseBuilder ValidateWith(this ILicense license, ISignatureProvider signature) {
			if (license == null) throw new ArgumentNullException("license");

			var builder = Build(license);

			builder.SignatureProvider = signature;

			// A failed check throws instead of returning false, so a chain that completes always
			// holds a validated builder.
			if (!builder.Validate()) throw new ArgumentException("Signature not valid.");

			return builder;
		}

		/// <summary>Validate with the specified public key.</summary>
		/// <param name="license">License that is working on</param>
		/// <param name="publicKey">Public key</param>
		/// <returns>Builder that is working on</returns>
		public static ILicenseBuilder ValidateWithPublicKey(this ILicense license, string publicKey) {
			if (license == null) throw new ArgumentNullException("license");
			if (publicKey == null) throw new ArgumentNullException("publicKey");
			if (publicKey.Length == 0) throw new ArgumentException("publicKey");

			// No private key is passed because validation only needs the public key.
			var signature = ECDsaSignature.FromKeys(publicKey, null);

			return ValidateWith(license, signature);
		}

		/// <summary>Creates a builder for license.</summary>
		/// <param name="license">License that is working on</param>
		/// <returns>Builder that is created for the license</returns>
		public static ILicenseBuilder Build(this ILicense license) {
			if (license == null) throw new ArgumentNullException("license");

			// The provider is looked up by the license's runtime type, not by the static T of the
			// fluent chain. A provider must therefore be registered for the closed
			// ILicenseBuilderProvider<> of the exact concrete license class, and a provider for a
			// base class is not found.
			var providerType = typeof(ILicenseBuilderProvider<>).MakeGenericType(license.GetType());
			var providerInstance = LicenseServices.Current.GetService(providerType);

			if (providerInstance == null) throw new InvalidOperationException("Could not get a builder provider for license.");

			// GetInterfaceMap throws ArgumentException when the provider does not implement the
			// non-generic ILicenseBuilderProvider. Registering only the generic interface is
			// therefore not enough.
			var interfaceMap = providerInstance.GetType().GetInterfaceMap(typeof(ILicenseBuilderProvider));
			var interfaceType = interfaceMap.InterfaceType;
			if (interfaceType == null) throw new InvalidOperationException("Could not get create a builder for license.");

			// The method is taken from the interface and invoked on the instance, so the call
			// dispatches to the provider's own implementation. It is invoked with no arguments,
			// which requires GetLicenseBuilder to be parameterless.
			var interfaceMethod = interfaceType.GetMethod("GetLicenseBuilder");
			if (interfaceMethod == null) throw new InvalidOperationException("Could not invoke create method for builder.");

			var builder = (ILicenseBuilder) interfaceMethod.Invoke(providerInstance, null);
			// A null builder is returned as is without the license being added. Callers that use
			// the result straight away, such as SignWith and ValidateWith, rely on the provider
			// returning a builder.
			if (builder != null) builder.AddOrUpdate(license);

			return builder;
		}

		/// <summary>Adds the specified license with the builder.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="builder">Builder that is working on</param>
		/// <param name="license">License to be added to the builder</param>
		/// <returns>Builder that is working on</returns>
		public static T AddLicense<T>(this T builder, ILicense license) where T : ILicenseBuilder {
			if (builder == null) throw new ArgumentNullException("builder");
			if (license == null) throw new ArgumentNullException("license");

			builder.AddOrUpdate(license);

			return builder;
		}

		/// <summary>Removes the specified license from the builder.</summary>
		/// <typeparam name="T">Type of the license</typeparam>
		/// <param name="builder">Builder that is working on</param>
		/// <param name="license">License to be removed from the builder</param>
		/// <returns>Builder that is working on</returns>
		public static T RemoveLicense<T>(this T builder, ILicense license) where T : ILicenseBuilder {
			if (builder == null) throw new ArgumentNullException("builder");
			if (license == null) throw new ArgumentNullException("license");

			builder.Remove(license);

			return builder;
		}

		/// <summary>Signs the builder with the specified signature provider.</summary>
		/// <param name="builder">License that is working on</param>
		/// <param name="provider">Signature to be used to sign the license</param>
		/// <returns>Builder that is working on</returns>
		public static ILicenseBuilder SignWith(this ILicenseBuilder builder, ISignatureProvider provider) {
			if (builder == null) throw new ArgumentNullException("builder");
			if (provider == null) throw new ArgumentNullException("provider");

			builder.SignatureProvider = provider;
			builder.Sign();

			return builder;
		}

		/// <summary>Signs the builder with the specified private and public key.</summary>
		/// <param name="builder">License that is working on</param>
		/// <param name="publicKey">Public key to be used to sign the license</param>
		/// <param name="privateKey">Private key to be used to sign the license</param>
		/// <returns>Builder that is working on</returns>
		public static ILicenseBuilder SignWithKeys(this ILicenseBuilder builder, string publicKey, string privateKey) {
			if (builder == null) throw new ArgumentNullException("builder");
			if (publicKey == null) throw new ArgumentNullException("publicKey");
			if (publicKey.Length == 0) throw new ArgumentException("publicKey");
			if (privateKey == null) throw new ArgumentNullException("privateKey");
			if (privateKey.Length == 0) throw new ArgumentException("privateKey");

			var signature = ECDsaSignature.FromKeys(publicKey, privateKey);

			builder.SignatureProvider = signature;
			builder.Sign();

			return builder;
		}

		/// <summary>Validate the signature of a license with builders signature provider.</summary>
		/// <param name="builder">License that is working on</param>
		/// <returns>Builder that is working on</returns>
		public static ILicenseBuilder ValidateSignature(this ILicenseBuilder builder) {
			if (builder == null) throw new ArgumentNullException("builder");

			var signature = builder.SignatureProvider;
			// The provider is checked first so a missing one gives its own message instead of
			// failing inside Validate.
			if (signature == null) throw new ArgumentException("Builder is missing a signature provider");

			if (!builder.Validate()) throw new ArgumentException("Signature not valid.");

			return builder;
		}

		/// <summary>Load a license with the specified builder.</summary>
		/// <param name="builder">Builder that is working on</param>
		/// <param name="path">Path to the license to be loaded</param>
		/// <returns>Builder that is working on</returns>
		public static ILicenseBuilder Load(this ILicenseBuilder builder, string path) {
			if (builder == null) throw new ArgumentNullException("builder");
			if (path == null) throw new ArgumentNullException("path");

			// FileMode.Open throws when the file is missing. FileShare.None fails if another
			// handle already has the file open and blocks others while loading.
			using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) {
				builder.Load(s);
			}

			return builder;
		}

		/// <summary>Save the license using the specified builder.</summary>
		/// <typeparam name="T">Type of the builder</typeparam>
		/// <param name="builder">Builder that is working on</param>
		/// <param name="path">Path to where to the license should be saved</param>
		/// <returns>Builder that is working on</returns>
		public static T Save<T>(this T builder, string path) where T : ILicenseBuilder {
			if (builder == null) throw new ArgumentNullException("builder");
			if (path == null) throw new ArgumentNullException("path");

			// FileMode.Create truncates an existing file, so a failure inside Save can leave it
			// partly written.
			using(var s = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) {
				builder.Save(s);
			}

			return builder;
		}

		#endregion
	}
}
