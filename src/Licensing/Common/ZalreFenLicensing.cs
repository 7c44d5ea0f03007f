/*
 * Validates a license file stored under the machine-wide application data folder, reports trial
 * and subscription state, and renews subscriptions that are close to expiry from a remote service.
 * Every path-building call writes the static FileLicenseProvider.LicenseFile, so all instances
 * share that setting and it holds whichever folder name set it last. ValidateFeature hands
 * subscription licenses to RenewSubscriptionIfNeeded, which renews synchronously or on a
 * background thread, and renewed licenses are written back through PersistLicense.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Babel.Licensing;
using Licensing.Common.Restrictions;
using Licensing.Common.SDK;
using Licensing.Common.SDK.Models;
using System.Threading;
using System.ComponentModel;
using System.IO;

namespace Licensing.Common
{
	[LicenseProvider(typeof(FileLicenseProvider))]
	public class ZalreFenLicensing
	{
		public const string REGID_FIELD = "regid";

		public const string FEATURE_STANDARD = "Standard";
		public const string FEATURE_SUBSCRIPTION_V1 = "subscription_v1";


		/// <summary>
		/// Points the provider at the default application's file before any instance exists.
		/// </summary>
		static ZalreFenLicensing()
		{
			SetLicensingFilePath("ZalreFen");
		}

		public static ZalreFenLicensing CreateForZalreFen()
		{
			return new ZalreFenLicensing("ZalreFen");
		}

		public static ZalreFenLicensing CreateForCustom(string applicationName)
		{
			return new ZalreFenLicensing(applicationName);
		}

		private static string SetLicensingFilePath(string applicationFolderName)
		{
			var licensePath = GenerateLicensePath(applicationFolderName); 
			FileLicenseProvider.LicenseFile = licensePath;
			return licensePath;
		}

		private static string GenerateLicenseFolder(string applicationFolderName)
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteNix", applicationFolderName);
		}

		private static string GenerateLicensePath(string applicationFolderName)
		{
			return Path.Combine(GenerateLicenseFolder(applicationFolderName), "ZalreFen4.licenses");
		}

		protected ZalreFenLicensing(string applicationFolderName)
		{
			this.ApplicationFolderName = applicationFolderName;
		}
		
		public string ApplicationFolderName { get; set; }

		public string CustomSDKUrl { get; set; }

		public string GenerateHardwareKey()
		{
			// Combines motherboard, logical drive, volume serial and network interface
			// identifiers, so changing any of those parts can change the resulting key.
			HardwareId hwId = new HardwareId(HardwareComponents.Motherboard | HardwareComponents.LogicalHardDrive | HardwareComponents.VolumeSerialNumber | HardwareComponents.NetworkInterface);
			return hwId.ToMachineKey(5);
		}

		public void PersistLicense(string licenseString)
		{
			var path = SetLicensingFilePath(this.ApplicationFolderName);
			var directory = GenerateLicenseFolder(this.ApplicationFolderName);
			// CreateDirectory does nothing when the folder already exists; WriteAllText then
			// replaces any previous license file.
			Directory.CreateDirectory(directory);
			File.WriteAllText(path, licenseString);
		}

		public LicenseResult ValidateStandardOrSubscription(bool renewIfEligible)
		{
			return this.ValidateFeature(FEATURE_STANDARD, renewIfEligible);
		}

		public LicenseResult ValidateFeature(string feature, bool renewIfEligible)
		{
			// Resets the shared provider path to this instance's folder before the existence check
			// and the read below use it.
			var path = SetLicensingFilePath(this.ApplicationFolderName);
			XmlLicenseManager licenseManager;
			XmlLicense license;
			List<string> featureNames;
			try
			{
				licenseManager = new XmlLicenseManager();
				// Lets the manager build a TerminalServerRestriction when the license names that
				// restriction; the catch block maps exception messages mentioning it to a fixed
				// message.
				licenseManager.CreateCustomRestriction += (object s, CreateCustomRestrictionEventArgs e) =>
				{
					if (e.RestrictionName == "TerminalServer")
					{
						e.Restriction = new TerminalServerRestriction();
					}
				};

				if (!File.Exists(FileLicenseProvider.LicenseFile))
				{
					return new LicenseResult
					{
						Success = false,
						Message = "Unable to locate license file. Please verify proper installation and try again."
					};
				}

				license = licenseManager.Validate(File.ReadAllText(FileLicenseProvider.LicenseFile), null, null);
				// Both these names and the requested feature are lowercased before lookup, so
				// feature matching ignores case.
				featureNames = license.Features.Select(x => x.Name.ToLower()).ToList();

				// Trial licenses return before any subscription handling, and their success
				// depends only on whether the requested feature is listed.
				if (license.IsTrial)
				{
					var restriction = license.Restrictions.OfType<TrialRestriction>().FirstOrDefault();
					return new LicenseResult
					{
						IsTrial = true,
						TimeLeft = restriction.TimeLeft,
						Success = featureNames.Contains(feature.ToLower()),
						Features = license.Features.Select(x => x.Name).ToArray(),
						Message = ""
					};
				}

				// In this branch a current subscription reports success without checking the
				// requested feature name.
				if (featureNames.Contains(FEATURE_SUBSCRIPTION_V1.ToLower()))
				{
					var subscriptionFeature = license.Features.FirstOrDefault(x => x.Name.ToLower() == FEATURE_SUBSCRIPTION_V1.ToLower());
					// An expired subscription is renewed synchronously when allowed; after a
					// successful renewal the rewritten file is validated again so the new expiry
					// date is used.
					if (subscriptionFeature.ExpireDate.Value < DateTime.UtcNow)
					{
						if (renewIfEligible)
						{
							var result = this.RenewSubscriptionIfNeeded(license, true);
							if (!result.Success)
								return result;
							else
								license = licenseManager.Validate(File.ReadAllText(FileLicenseProvider.LicenseFile), null, null);
						}

						// Rechecks expiry on the possibly reloaded license; when renewal was not
						// allowed, this is the same feature and it is still expired.
						subscriptionFeature = license.Features.FirstOrDefault(x => x.Name.ToLower() == FEATURE_SUBSCRIPTION_V1.ToLower());
						if (subscriptionFeature.ExpireDate.Value < DateTime.UtcNow)
						{
							return new LicenseResult
							{
								Success = false,
								IsSubscription = true,
								SubscriptionEnds = subscriptionFeature.ExpireDate,
								SubscriptionStarted = license.IssueDate,
								ShouldRenewSubscription = subscriptionFeature.ExpireDate.HasValue && subscriptionFeature.ExpireDate.Value < DateTime.UtcNow.AddDays(7),
								Message = "Subscription has expired and automatic update has failed. Please check network connection and activation before trying again."
							};
						}
					}
					else
					{
						if (renewIfEligible)
						{
							// A current subscription starts a non-interactive renewal whose result
							// is ignored; it runs on a background thread and does not delay the
							// returned result.
							this.RenewSubscriptionIfNeeded(license, false);
						}
					}

					// ShouldRenewSubscription is true when expiry falls before seven days from
					// now, for example five days ahead or already past.
					return new LicenseResult
					{
						Success = true,
						IsTrial = false,
						IsSubscription = true,
						SubscriptionEnds = subscriptionFeature.ExpireDate,
						SubscriptionStarted = license.IssueDate,
						ShouldRenewSubscription = subscriptionFeature.ExpireDate.HasValue && subscriptionFeature.ExpireDate.Value < DateTime.UtcNow.AddDays(7),
						Features = license.Features.Select(x => x.Name).ToArray(),
						Message = ""
					};
				}

				return new LicenseResult
				{
					Success = featureNames.Contains(feature.ToLower()),
					Features = license.Features.Select(x => x.Name).ToArray(),
					Message = ""
				};
			}
			catch (Exception ex)
			{
				// Any exception whose message mentions TerminalServer gets a fixed message; all
				// other exceptions pass their own message through.
				if (ex.Message.Contains("TerminalServer"))
				{
					return new LicenseResult()
					{
						Success = false,
						Message = "License for Terminal Services is invalid. Every user must activate to use this application."
					};
				}
				return new LicenseResult()
				{
					Success = false,
					Message = ex.Message
				};
			}
		}

		/// <summary>
		/// Returns the synchronous renewal result when interactive, null after handing off to the
		/// background thread, and success for licenses without the subscription feature.
		/// </summary>
		protected LicenseResult RenewSubscriptionIfNeeded(XmlLicense xmlLicense, bool interactive)
		{
			try
			{
				var featureNames = xmlLicense.Features.Select(x => x.Name.ToLower()).ToList();
				if (featureNames.Contains(FEATURE_SUBSCRIPTION_V1))
				{
					if (interactive)
					{
						return this.RenewSubscription(xmlLicense, false);
					}
					else
					{
						// _workerThread is never cleared, so only one worker thread is started per
						// instance; later non-interactive calls return null without starting
						// another.
						if (_workerThread == null)
						{
							_workerThread = new Thread(() =>
							{
								this.RenewSubscription(xmlLicense, true);
							});
							_workerThread.IsBackground = true;
							_workerThread.Start();
						}
						return null;
					}
				}
				
				return new LicenseResult()
				{
					Success = true
				};
			}
			catch (Exception ex)
			{
				return new LicenseResult()
				{
					Success = false,
					Message = ex.Message
				};
			}
		}

		private Thread _workerThread;

		/// <summary>
		/// When allowSchedule is true, a subscription not yet near expiry is checked again by a
		/// one-shot timer that reruns this method and so re-arms itself.
		/// </summary>
		protected LicenseResult RenewSubscription(XmlLicense xmlLicense, bool allowSchedule)
		{
			try
			{
				var subscriptionFeature = xmlLicense.Features.FirstOrDefault(x => x.Name.Equals(FEATURE_SUBSCRIPTION_V1, StringComparison.OrdinalIgnoreCase));
				if (subscriptionFeature != null)
				{
					// A null expiry compares false here and falls to the scheduling branch; an
					// expiry ten days ahead also schedules, while one six days ahead renews now.
					if (subscriptionFeature.ExpireDate < DateTime.UtcNow.AddDays(7))
					{
						return this.RenewFromServer(xmlLicense);
					}
					else
					{
						if (allowSchedule)
						{
							// The due time is 23 hours and the period is infinite, so each timer
							// fires once; assigning _timer drops the reference to the previous
							// one.
							_timer = new Timer(state =>
							{
								this.RenewSubscription(xmlLicense, allowSchedule);
							}, null, (int)TimeSpan.FromHours(23).TotalMilliseconds, Timeout.Infinite);
						}
					}
				}

				return new LicenseResult()
				{
					Success = true
				};
			}
			catch (Exception ex)
			{
				return new LicenseResult()
				{
					Success = false,
					Message = ex.Message
				};
			}
		}

		private LicenseResult RenewFromServer(XmlLicense xmlLicense)
		{
			try
			{
				// The registration id is required because the renewal request sends it alongside
				// the license id.
				Field field = xmlLicense.Fields.FirstOrDefault(x => x.Name == REGID_FIELD);
				if (field == null)
				{
					throw new Exception("Unable to parse license. Please contact LanteNix for an updated license");
				}

				LicenseSDK sdk = new LicenseSDK(this.CustomSDKUrl);
				// Both ids must parse as int; a non-numeric value throws, and the catch block
				// returns it as a failed result.
				var result = sdk.Renewal.Renew(new RenewRequest
				{
					id = int.Parse(xmlLicense.Id),
					regid = int.Parse(field.Value)
				});	

				if (result.Success)
				{
					this.PersistLicense(result.Data);
				}

				return new LicenseResult
				{
					Success = result.Success,
					Message = result.Message
				};
			}

			catch (Exception ex)
			{
				var message = ex.Message;
				if (ex.InnerException != null)
				{
					message = ex.InnerException.Message;
				}
				return new LicenseResult()
				{
					Success = false,
					Message = message
				};
			}
		}

		/// <summary>
		/// Holds the pending renewal timer so it stays referenced while it waits to fire.
		/// </summary>
		private Timer _timer;
	}
}
