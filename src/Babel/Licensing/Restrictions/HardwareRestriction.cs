using System;

namespace Babel.Licensing {
	/// <summary>
	/// Contains business logic of the hardware locking.
	/// </summary>
	public class HardwareRestriction : Restriction {
        #region Fields

        private String data;
        private Byte[] hostData;

        #endregion

        #region Properties

        /// <summary>
        /// Returns a value which indicates the name restriction.
        /// </summary>
        public override String Name {
            get { return RestrictionTypes.Hardware; }
        }

        /// <summary>
        /// Gets or sets the identification id of the hardware.
        /// </summary>
        public String HardwareKey {
            get { return data; }
            set { data = value; }
        }

        /// <summary>
        /// Gets or sets the data of the restriction.
        /// </summary>
        public Byte[] Data {
            get { return hostData; }
            set { hostData = value; }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the restriction.
        /// </summary>
        public HardwareRestriction() {
        }

        #region Methods

        /// <summary>
        /// Validates the internal state of the restriction.
        /// </summary>
        /// <param name="context">The context to use for validation.</param>
        /// <param name="type">The type of the licensed instance.</param>
        /// <param name="instance">The instance of the licensed type.</param>
        /// <returns>
        /// <list type="bullet">
        ///  <item>
        /// 	<term><see cref="ValidationResult.Expired"/></term>
        /// 	<description>Validation is failed. Indicates expiration of the license.</description>
        /// </item>
        ///  <item>
        /// 	<term><see cref="ValidationResult.NotExist"/></term>
        /// 	<description>Validation is failed. Indicates the license does not exist.</description>
        /// </item>
        ///  <item>
        /// 	<term><see cref="ValidationResult.Valid"/></term>
        /// 	<description>Validation is succeeded by <see cref="Restriction"/> type.</description>
        /// </item>
        ///  <item>
        /// 	<term><see cref="ValidationResult.Invalid"/></term>
        /// 	<description>Validation is failed. Indicates an error occured during the validation.</description>
        /// </item>
        /// </list>
        /// </returns>
        public override ValidationResult Validate(ILicenseContext context, Type type, object instance) {
            if(context == null) {
                throw new ArgumentNullException("context");
            }

            ISystemInformation systemInformation = (ISystemInformation)context.GetService(typeof(ISystemInformation));
            if(systemInformation == null) {
                throw new InvalidOperationException(ExceptionMessages.MissingSystemInformation);
            }

			HardwareIdValidator hv = new HardwareIdValidator(systemInformation);
			if(hv.IsHardwareIdValid(data) == false) {
				return ValidationResult.Invalid;
			}

			return base.Validate(context, type, instance);
        }

        #endregion
    }

	/// <summary>
	/// A class that contains the logic trial period attribute.
	/// </summary>
	public class TrialRestriction : Restriction {
		#region Fields

		private String terms;
		private Int32? expireDays;
		private Int32? instanceCount;
		private Int32? runCount;
		private TimeSpan? runTime;
		private TimeSpan? timeLeft;

		#endregion

		#region Properties

		/// <summary>
		/// Returns a value which indicates the restriction name.
		/// </summary>
		public override String Name {
			get { return RestrictionTypes.Trial; }
		}

		/// <summary>
		/// Gets or sets the days of expiration of the license.
		/// </summary>
		public Int32? ExpireDays {
			get { return expireDays; }
			set { expireDays = value; }
		}

		/// <summary>
		/// Gets or sets the maximum instance count which application can run.
		/// </summary>
		public Int32? RunInstances {
			get { return instanceCount; }
			set { instanceCount = value; }
		}

		/// <summary>
		/// Gets or sets the maximum run count of the application.
		/// </summary>
		public Int32? RunCount {
			get { return runCount; }
			set { runCount = value; }
		}

		/// <summary>
		/// Gets or sets the maximum run time of the application.
		/// </summary>
		public TimeSpan? RunTime {
			get { return runTime; }
			set { runTime = value; }
		}

		/// <summary>
		/// Gets or sets terms of the license.
		/// </summary>
		public String Terms {
			get { return terms; }
			set { terms = value; }
		}

		/// <summary>
		/// Gets how much time left until the license expire from the invokation time.
		/// </summary>
		public TimeSpan? TimeLeft {
			get { return timeLeft; }
		}

		#endregion

		/// <summary>
		/// Initializes a new instance of the restriction.
		/// </summary>
		public TrialRestriction() {
		}

		#region Methods

		/// <summary>
		/// Validates the internal state of the restriction.
		/// </summary>
		/// <param name="context">The context to use for validation.</param>
		/// <param name="type">The type of the licensed instance.</param>
		/// <param name="instance">The instance of the licensed type.</param>
		/// <returns>
		/// <list type="bullet">
		///  <item>
		/// 	<term><see cref="ValidationResult.Expired"/></term>
		/// 	<description>Validation is failed. Indicates expiration of the license.</description>
		/// </item>
		///  <item>
		/// 	<term><see cref="ValidationResult.NotExist"/></term>
		/// 	<description>Validation is failed. Indicates the license does not exist.</description>
		/// </item>
		///  <item>
		/// 	<term><see cref="ValidationResult.Valid"/></term>
		/// 	<description>Validation is succeeded by <see cref="Restriction"/> type.</description>
		/// </item>
		///  <item>
		/// 	<term><see cref="ValidationResult.Invalid"/></term>
		/// 	<description>Validation is failed. Indicates an error occured during the validation.</description>
		/// </item>
		/// </list>
		/// </returns>
		public override ValidationResult Validate(ILicenseContext context, Type type, object instance) {
			if(context == null) {
				throw new ArgumentNullException("context");
			}

			IEnvironmentInformation environmentInformation = (IEnvironmentInformation)context.GetService(typeof(IEnvironmentInformation));

			if(expireDays != null || runCount != null) {
				DateTime time;
				String key;

				if(environmentInformation != null) {
					key = environmentInformation.ApplicationName + Name + Id;
				}
				else {
					key = Name + Id;
				}

				key = key ?? String.Empty;

				try {
					TrialStateStore store = new TrialStateStore(key);

					if(context.Settings != null && context.Settings.CheckSystemTimeRoollback == true) {
						if(environmentInformation != null && environmentInformation.IsSystemClockRollback == true) {
							return ValidationResult.Expired;
						}
					}

					DateTime value = store.FirstRunTime;

					#region ExpireDays

					if(expireDays != null) {
						DateTime utcnow = DateTime.UtcNow;

						time = value.AddDays(expireDays.Value);

						if(time < utcnow) {
							return ValidationResult.Expired;
						}

						timeLeft = time - utcnow;
					}

					#endregion

					#region RunCount

					if(runCount != null) {
						if(store.RunCount > runCount.Value) {
							return ValidationResult.Expired;
						}
					}

					#endregion
				}
				catch(System.IO.IOException) {
				}
			}

			#region RunInstances

			if(instanceCount != null && environmentInformation != null && environmentInformation.InstanceCount > instanceCount.Value) {
				return ValidationResult.Invalid;
			}

			#endregion

			#region RunTime

			if(runTime != null) {
				TimeSpan ts = (DateTime.UtcNow - LicenseClock.ApplicationStartupTime);
				if(ts > runTime.Value) {
					return ValidationResult.Invalid;
				}

				timeLeft = runTime.Value - ts;
			}

			#endregion

			return base.Validate(context, type, instance);
		}

		#endregion
	}
}
