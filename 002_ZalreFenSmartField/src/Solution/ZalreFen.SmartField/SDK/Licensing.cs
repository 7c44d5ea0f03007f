using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;

using Babel.Licensing;
using Licensing.Common.SDK;
using Licensing.Common.Restrictions;
using Licensing.Common.SDK.Models;

namespace Licensing.Common
{
    [LicenseProvider(typeof(FileLicenseProvider))]
	public class ZalreFenLicensing
	{
		public const String REGID_FIELD = "regid";
		public const String FEATURE_STANDARD = "Standard";
		public const string FEATURE_SUBSCRIPTION_V1 = "subscription_v1";

		string applicationFolderName;
		string customSDKUrl;
		Thread subscriptionRenewThread;
		Timer renewTimer;

		static ZalreFenLicensing()
		{
			InitializeLicense("ZalreFen");
		}

		public static ZalreFenLicensing CreateForZalreFen()
		{
			return new ZalreFenLicensing("ZalreFen");
		}

		public static ZalreFenLicensing CreateForCustom(String applicationName)
		{
			return new ZalreFenLicensing(applicationName);
		}

		private static String InitializeLicense(String applicationPerUserFolder)
		{
			String licenseLocation = ZalreFenLicensing.GetManagedLicenseLocation(applicationPerUserFolder);
            FileLicenseProvider.LicenseFile = licenseLocation;

			return licenseLocation;
		}

		static String GetApplicationsLicenseDirectory(String applicationPerUserFolder)
		{
			String applicationLicenseFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "ZalvodexData", applicationPerUserFolder);

			return applicationLicenseFolder;
		}

        static String GetManagedLicenseLocation(String applicationPerUserFolder)
        {
            String licenseLocation = System.IO.Path.Combine(GetApplicationsLicenseDirectory(applicationPerUserFolder), "ZalreFen4.licenses");

            return licenseLocation;
        }

		protected ZalreFenLicensing(string applicationFolderName)
		{
			this.ApplicationFolderName = applicationFolderName;
		}
		
		public string ApplicationFolderName
		{
			get { return this.applicationFolderName; }
			set { this.applicationFolderName = value;}
		}

		public string CustomSDKUrl
		{
			get { return this.customSDKUrl; }
			set { this.customSDKUrl = value; }
		}

		
		public string GenerateHardwareKey()
		{
			HardwareId serialNumber = new HardwareId(HardwareComponents.Cpu | HardwareComponents.Motherboard | HardwareComponents.Bios);
			string key = serialNumber.ToMachineKey(5);
			return key;
		}


		public void PersistLicense(string licenseString)
		{
			string licensePath = InitializeLicense(ApplicationFolderName);
			string licenseFolder = GetApplicationsLicenseDirectory(ApplicationFolderName);
			Directory.CreateDirectory(licenseFolder);

			File.WriteAllText(licensePath, licenseString);
		}

        public LicenseResult ValidateStandardOrSubscription(bool renewIfEligible)
        {
            var result = ValidateFeature(FEATURE_STANDARD, renewIfEligible);
            return result;
        }

		public LicenseResult ValidateFeature(String feature, bool renewIfEligible)
		{
			InitializeLicense(this.ApplicationFolderName);
			
			try
            {
                var mgr = new XmlLicenseManager();
                mgr.CreateCustomRestriction += (o, e) =>
                    {
                        if (e.RestrictionName == "TerminalServer")
                            e.Restriction = new TerminalServerRestriction();
                    };

				if (!File.Exists(FileLicenseProvider.LicenseFile))
                {
					return new LicenseResult() { Success = false, Message = "Unable to locate license file. Please verify proper installation and try again." };
                }

                XmlLicense license = mgr.Validate(File.ReadAllText(FileLicenseProvider.LicenseFile));

				var features = license.Features.Select(f => f.Name.ToLower()).ToList();

				LicenseResult result;
				if (license.IsTrial)
				{
					TrialRestriction tr = license.Restrictions.OfType<TrialRestriction>().FirstOrDefault();
					result = new LicenseResult() { IsTrial = true, TimeLeft = tr.TimeLeft, Success = features.Contains(feature.ToLower()), Features = license.Features.Select(f => f.Name).ToArray(), Message = "" };
					
				}
				else if (features.Contains(FEATURE_SUBSCRIPTION_V1.ToLower()))
				{
					DateTime? subscriptionEnds = null;

					Feature subscription = license.Features.Where(f => f.Name.Equals(FEATURE_SUBSCRIPTION_V1, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
					subscriptionEnds = subscription.ExpireDate;

					var isExpired = (subscriptionEnds.Value < DateTime.UtcNow);

					if (isExpired)
					{
						if (renewIfEligible)
						{
							var renewResult = RenewSubscriptionIfNeeded(license, true);
							var renewFailed = !renewResult.Success;

							if (renewFailed)
							{
								return renewResult;
							}

							license = mgr.Validate(File.ReadAllText(FileLicenseProvider.LicenseFile));
						}

						subscription = license.Features.Where(f => f.Name.Equals(FEATURE_SUBSCRIPTION_V1, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
						subscriptionEnds = subscription.ExpireDate;

						var subscriptionEnded = (subscriptionEnds.Value < DateTime.UtcNow);
						if(subscriptionEnded)
						{
							return new LicenseResult()
							{
								Success = false,
								IsSubscription = true,
								SubscriptionEnds = subscription.ExpireDate,
								SubscriptionStarted = license.IssueDate,
								ShouldRenewSubscription = subscriptionEnds != null && subscriptionEnds < DateTime.UtcNow.AddDays(7),
								Message = "Subscription has expired and automatic update has failed. Please check network connection and activation before trying again."
							};
						}
						
					}
					else // Still active, but could need to update
					{
						if (renewIfEligible)
						{
							RenewSubscriptionIfNeeded(license, false);
						}
					}

					result = new LicenseResult()
					{
						Success = true,
						IsTrial = false,
						IsSubscription = true,
						SubscriptionEnds = subscription.ExpireDate,
						SubscriptionStarted = license.IssueDate,
						ShouldRenewSubscription = subscriptionEnds != null && subscriptionEnds < DateTime.UtcNow.AddDays(7),
						Features = license.Features.Select(f => f.Name).ToArray(),
						Message = ""
					};
				}
				else
				{
					result = new LicenseResult() { Success = features.Contains(feature.ToLower()), Features = license.Features.Select(f => f.Name).ToArray(), Message = "" };
				}

				return result;
			}
			catch (Exception exc)
			{
				if (exc.Message.Contains("TerminalServer"))
				{
					return new LicenseResult() { Success = false, Message = "License for Terminal Services is invalid. Every user must activate to use this application." };
				}
				else
				{
					return new LicenseResult() { Success = false, Message = exc.Message };
				}
			}
        }

        protected LicenseResult RenewSubscriptionIfNeeded(XmlLicense xmlLicense, bool interactive)
        {
            try
            {
                var features = xmlLicense.Features.Select(f => f.Name.ToLower()).ToList();
                var hasUpdatableSubscription = features.Contains(ZalreFenLicensing.FEATURE_SUBSCRIPTION_V1);

                if (hasUpdatableSubscription)
                {
                    if (interactive)
                    {
                        return RenewSubscription(xmlLicense, false);
                    }
                    else
                    {
                        if (subscriptionRenewThread == null)
                        {
                            subscriptionRenewThread = new Thread(() =>
                            {
                                RenewSubscription(xmlLicense, true);
                            });
                            subscriptionRenewThread.IsBackground = true;
                            subscriptionRenewThread.Start();
                        }
                    }
                    return null;
                }
                else
                {
                    return new LicenseResult()
                    {
                        Success = true
                    };
                }
            }
            catch (Exception exc)
            {
                return new LicenseResult()
                {
                    Success = false,
                    Message = exc.Message
                };
            }
        }

        protected LicenseResult RenewSubscription(XmlLicense xmlLicense, bool allowSchedule)
        {

            try
            {
                Feature subscription = xmlLicense.Features.Where(f => f.Name.Equals(FEATURE_SUBSCRIPTION_V1, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                if (subscription != null)
                {
                    var threshold = DateTime.UtcNow.AddDays(7);
                    var eligible = subscription.ExpireDate != null && subscription.ExpireDate < threshold;

                    if (eligible)
                    {
                        return this.RenewSubscription(xmlLicense);
                    }
                    else if (allowSchedule)
                    {
                        renewTimer = new Timer((o) =>
                        {
                            RenewSubscription(xmlLicense, allowSchedule);
                        }, null, (int)TimeSpan.FromHours(23).TotalMilliseconds, Timeout.Infinite);
                        
                    }
                }
                
                return new LicenseResult()
                {
                    Success = true
                };

            }
            catch (Exception exc)
            {
                return new LicenseResult()
                {
                    Success = false,
                    Message = exc.Message
                };
            }
        }

        private LicenseResult RenewSubscription(XmlLicense xmlLicense)
        {
            try
            {
                var request = new ActivationRequest();
                var regidField = xmlLicense.Fields.FirstOrDefault(f => f.Name == REGID_FIELD);
                if (regidField == null)
                {
                    throw new Exception("Unable to parse license. Please contact Zalvodex Data for an updated license");
                }

                var sdk = new LicenseSDK(this.CustomSDKUrl);
                var result = sdk.Renewal.Renew(new RenewRequest()
                {
                    id = int.Parse(xmlLicense.Id),
                    regid = int.Parse(regidField.Value)
                });

                var success = result.Success;
                if (success)
                {
                    this.PersistLicense(result.Data);
                }

                return new LicenseResult()
                {
                    Success = result.Success,
                    Message = result.Message
                };
            }
            catch (Exception exc)
            {
                var hasInnerEx = exc.InnerException != null;

                var message = exc.Message;
                if (hasInnerEx)
                {
                    message = exc.InnerException.Message;
                }

                return new LicenseResult()
                {
                    Success = false,
                    Message = message
                };
            }
        }

	}
}
