/*
 * Runs a step-by-step license activation flow as a state machine over Mode. The UI reads
 * CurrentMode and reacts to the ModeChanged and Notify events. GoNext, GoPrevious and DoRenew all
 * route through ChangeMode, which first validates the stored license and may send the wizard to
 * Success or SubscriptionActive instead of the mode that was asked for. Leaving AcquireSerial for
 * AutoActivation starts a background thread, which sends the serial and hardware key to the
 * license service, saves the returned license and then calls ChangeMode from that thread. Renewal
 * uses the same worker pattern, and KillWorker aborts any live worker before a new one starts.
 */
using Licensing.Common;
using Licensing.Common.Restrictions;
using Licensing.Common.SDK;
using Licensing.Common.SDK.Models;
using Licensing.Common.Serials;
using System;
using System.Threading;
using System.Windows.Forms;

namespace Licensing.Activator.UI
{
	public class ActivationWizard
	{
		/// <summary>
		/// The starting mode goes through ChangeMode, so a license that already validates can put
		/// the wizard in Success or SubscriptionActive rather than the requested first step.
		/// </summary>
		public ActivationWizard(
			ZalreFenLicensing licensing,
			string productFriendlyName,
			string customSDKUrl = "")
		{
			this.Licensing = licensing;
			// The URL is given to the licensing object and also kept here, because
			// AutomatedActivation passes CustomSDKUrl to LicenseSDK.
			Licensing.CustomSDKUrl = customSDKUrl;

			ProductName = productFriendlyName;
			CustomSDKUrl = customSDKUrl;

			if (!string.IsNullOrEmpty(SerialNumber))
			{ ChangeMode(Mode.AcquireSerial); }
			else ChangeMode(Mode.Introduction);
		}

		/// <summary>
		/// ChangeMode can run on the worker thread, so Notify and ModeChanged handlers may be
		/// called off the UI thread.
		/// </summary>
		public event EventHandler<StringEventArgs> Notify;
		protected virtual void OnNotify(string message)
		{
			var handler = Notify;
			if (handler != null)
			{ handler(this, new StringEventArgs(message)); }
		}

		public event EventHandler ModeChanged;
		protected virtual void OnModeChanged()
		{
			var handler = ModeChanged;
			if (handler != null)
			{ handler(this, EventArgs.Empty); }
		}

		public enum Mode
		{
			Undefined,
			Introduction,
			AcquireSerial,
			AutoActivation,
			Failed,
			Success,
			SubscriptionActive,
			SubscriptionAutoRenewing
		}

		public virtual bool HasLoaded { get; set; }
		public virtual Mode CurrentMode { get; set; }
		public virtual Form Owner { get; set; }
		public virtual string SerialNumber { get; protected set; }
		public virtual bool ActivationSuccess { get; protected set; }
		public virtual string ActivationError { get; set; }
		public virtual string CustomSDKUrl { get; set; }

		public virtual ZalreFenLicensing Licensing { get; set; }

		public virtual string ProductName { get; protected set; }

		protected virtual Thread WorkerThread { get; set; }

		/// <summary>
		/// string.Format turns null into an empty string, so SetSerial(null) sets SerialNumber to
		/// "". A value such as "abcd-1234" is stored as "ABCD-1234".
		/// </summary>
		public virtual void SetSerial(string serial)
		{
			SerialNumber = string.Format("{0}", serial).ToUpper();
		}

		#region Navigation

		public virtual bool CanGoPrevious()
		{
			switch (CurrentMode)
			{
				case Mode.Undefined:
				case Mode.Introduction:
				case Mode.AcquireSerial:
				case Mode.AutoActivation:
				case Mode.Failed:
				case Mode.Success:
				case Mode.SubscriptionActive:
				case Mode.SubscriptionAutoRenewing:
					break;
			}
			return false;
		}

		/// <summary>
		/// Next is offered in Success as well, but GoNext has no transition for Success, so nothing
		/// changes there.
		/// </summary>
		public virtual bool CanGoNext()
		{
			switch (CurrentMode)
			{
				case Mode.Undefined:
				case Mode.Introduction:
				case Mode.AcquireSerial:
				case Mode.Success:
					return true;
				case Mode.AutoActivation:
				case Mode.Failed:
				case Mode.SubscriptionActive:
				case Mode.SubscriptionAutoRenewing:
					break;
			}
			return false;
		}

		public virtual void GoNext()
		{
			if (CanGoNext())
			{
				switch (CurrentMode)
				{
					case Mode.Undefined:
					case Mode.Introduction:
						ChangeMode(Mode.AcquireSerial);
						break;
					case Mode.AcquireSerial:
						// The worker starts only when ChangeMode accepts AutoActivation. A refused
						// serial leaves the wizard in AcquireSerial with a Notify message.
						if (ChangeMode(Mode.AutoActivation))
						{ BeginAutomatedActivation(); }
						break;
					case Mode.AutoActivation:
					case Mode.Failed:
					case Mode.Success:
					case Mode.SubscriptionActive:
					default:
						break;
				}
			}
		}

		public virtual void GoPrevious()
		{
			if (CanGoPrevious())
			{
				switch (CurrentMode)
				{
					case Mode.AcquireSerial:
						ChangeMode(Mode.Introduction);
						break;
					case Mode.Failed:
						ChangeMode(Mode.AcquireSerial);
						break;
					case Mode.Undefined:
					case Mode.Introduction:
					case Mode.Success:
					case Mode.SubscriptionActive:
					case Mode.SubscriptionAutoRenewing:
						break;
				}
			}
		}

		public void DoRenew()
		{
			// The SubscriptionAutoRenewing case in ChangeMode sets the mode and starts the renewal
			// thread itself.
			ChangeMode(Mode.SubscriptionAutoRenewing);
		}

		/// <summary>
		/// Returns true only when the requested mode is already current or has just been applied.
		/// Returns false when the request is refused with a Notify message or sent to another mode
		/// such as Success.
		/// </summary>
		protected virtual bool ChangeMode(Mode newMode)
		{
			if (CurrentMode == newMode)
			{
				return true;
			}
			// Runs on every call except the same-mode shortcut. The flag is false here and true in
			// AutomatedRenew.
			var lr = Licensing.ValidateStandardOrSubscription(false);

			switch (newMode)
			{
				case Mode.Introduction:
					if (lr.Success)
					{
						// A valid license that is neither a trial nor a subscription skips the
						// introduction and goes to Success.
						if (!lr.IsTrial && !lr.IsSubscription)
						{
							// alreay have success status
							ActivationSuccess = true;
							CurrentMode = Mode.Success;
							OnModeChanged();
							return false;
						}
					}

					// A subscription goes to SubscriptionActive even when validation fails, and
					// ActivationSuccess then holds the validation result.
					if (lr.IsSubscription)
					{
						ActivationSuccess = lr.Success;
						CurrentMode = Mode.SubscriptionActive;
						OnModeChanged();
						return false;
					}

					break;

				case Mode.SubscriptionAutoRenewing:
					CurrentMode = Mode.SubscriptionAutoRenewing;
					OnModeChanged();
					BeginAutomatedRenew();
					return false;

				case Mode.AcquireSerial:
					if (lr.Success && !lr.IsTrial)
					{
						// already have a key
						ActivationSuccess = true;
						CurrentMode = Mode.Success;
						OnModeChanged();
						return false;
					}

					// Entering serial acquisition stops any activation worker that is still
					// running.
					KillWorker();
					break;

				case Mode.AutoActivation:
					if (string.IsNullOrEmpty(SerialNumber))
					{
						OnNotify("You must first provide a serial number");
						return false;
					}

					// Example: a 24-character serial is refused here before any parsing takes
					// place.
					if (SerialNumber.Length < 25)
					{
						OnNotify("You must provide a full serial number");
						return false;
					}

					// Within this class only GoNext requests AutoActivation, and it does so from
					// AcquireSerial.
					if (CurrentMode != Mode.AcquireSerial)
					{
						OnNotify("Must be in serial acquisition mode");
						return false;
					}

					try
					{
						// validate serial
						var key = ZalreFenSerial.FromSerialNumber(SerialNumber, '4');
						if (!key.IsProperLicenseKey(SerialNumber))
						{
							OnNotify("Invalid key. Please check your key and try again.");
							return false;
						}
					}
					catch
					{
						OnNotify("Invalid key. Please check your key and try again.");
						return false;
					}

					break;

				case Mode.Success:
					// After activation, the newly saved license must validate as non-trial. When
					// the request comes from AutoActivation, the message blames validation rather
					// than the key.
					if (!lr.Success || lr.IsTrial)
					{
						var str = "Invalid key. Please check your key and try again.";

						if (CurrentMode == Mode.AutoActivation)
						{
							str = ("Unable to validate key at this time.");
						}

						OnNotify(str);
						return false;
					}

					ActivationSuccess = true;
					break;
			}

			// success, change success
			CurrentMode = newMode;
			OnModeChanged();
			return true;
		}

		private void BeginAutomatedRenew()
		{
			try
			{
				KillWorker();
				WorkerThread = new Thread(AutomatedRenew);
				WorkerThread.Start();
			}
			catch
			{
				OnNotify("Unable to process data. Please contact your distributor.");
			}
		}

		private void AutomatedRenew()
		{
			try
			{
				// Cleared so that an error from an earlier attempt is not shown after this one.
				ActivationError = String.Empty;

				var lr = Licensing.ValidateStandardOrSubscription(true);

				if (lr.Success)
				{
					ChangeMode(Mode.SubscriptionActive);
				}
				else
				{
					ActivationError = lr.Message;
					ChangeMode(Mode.Failed);
				}
			}
			catch (Exception ex)
			{
				ActivationError = ex.Message;
				// When there is an inner exception, its message replaces the outer one.
				if (ex.InnerException != null)
				{
					ActivationError = ex.InnerException.Message;
				}
				ChangeMode(Mode.Failed);
			}
		}

		private void BeginAutomatedActivation()
		{
			try
			{
				KillWorker();
				WorkerThread = new Thread(AutomatedActivation);
				WorkerThread.Start();
			}
			catch
			{
				OnNotify("Unable to process serial. Please contact your distributor.");
			}
		}

		private void AutomatedActivation()
		{
			try
			{
				ActivationError = String.Empty;

				var activationKey = ZalreFenSerial.FromSerialNumber(SerialNumber, '4');

				// get license intent
				var intent = ZalreFenSerial.ExtractFeatureIntent(activationKey);

				// send serial to website and get serial
				var request = new ActivationRequest();
				request.SerialNumber = SerialNumber;
				request.MachineKey = Licensing.GenerateHardwareKey();

				// Intent1 binds the request to the user name and requires a terminal server.
				// Intent0 binds it to the computer name and requires a machine that is not one.
				// Any other intent leaves UserKey unset and skips both checks.
				switch (intent)
				{
					case FeatureIntent.Intent1:
						request.UserKey = SystemInformation.UserName;
						if (!TerminalServerRestriction.IsTerminalServer())
						{
							throw new Exception("Serial code is for a terminal server but this machine is not a terminal server.");
						}
						break;

					case FeatureIntent.Intent0:
						request.UserKey = SystemInformation.ComputerName;
						if (TerminalServerRestriction.IsTerminalServer())
						{
							throw new Exception("Serial code is for a desktop  but this machine is a terminal server.");
						}
						break;
				}

				// initiate response
				var sdk = new LicenseSDK(CustomSDKUrl);
				// This call blocks, which is why it runs on the worker thread.
				var response = sdk.Activation.Activate(request);

				if (response.Success)
				{
					// The license is saved before ChangeMode(Success) because that mode change
					// validates the stored license. Without it, Success would be refused.
					Licensing.PersistLicense(response.Data);
					ChangeMode(Mode.Success);
				}
				else
				{
					ActivationError = response.Message;
					ChangeMode(Mode.Failed);
				}
			}
			catch (ThreadAbortException)
			{
				// do nothing, this happens during back
			}
			catch (Exception ex)
			{
				// Failed is entered through ChangeMode, which also runs on this thread.
				ActivationError = ex.Message;
				if (ex.InnerException != null)
				{
					ActivationError = ex.InnerException.Message;
				}
				ChangeMode(Mode.Failed);
			}
		}

		/// <summary>
		/// Aborts the worker only while it is alive; a finished thread stays referenced until it is
		/// replaced. Any exception from Abort is swallowed.
		/// </summary>
		protected virtual void KillWorker()
		{
			try
			{
				if (WorkerThread != null && WorkerThread.IsAlive)
				{ WorkerThread.Abort(); WorkerThread = null; }
			}
			catch { }
		}

		#endregion Navigation
	}

	#region EventArgs

	/// <summary>
	/// Carries a single string and is used for the messages sent through Notify.
	/// </summary>
	public class StringEventArgs : EventArgs
	{
		public StringEventArgs(string value)
		{
			Value = value;
		}

		public string Value { get; set; }
	}

	#endregion EventArgs
}
