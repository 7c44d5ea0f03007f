/*
 * Carries the outcome of a license check: a success flag and message, the enabled feature names,
 * and trial or subscription details that stay null when they do not apply.
 */
using System;

namespace Licensing.Common
{
	public class LicenseResult
	{
		public bool Success { get; set; }

		public string Message { get; set; }

		public string[] Features { get; set; }

		public bool IsTrial { get; set; }

		public bool IsSubscription { get; set; }

		public bool ShouldRenewSubscription { get; set; }

		public DateTime? SubscriptionStarted { get; set; }

		public DateTime? SubscriptionEnds { get; set; }

		public TimeSpan? TimeLeft { get; set; }
	}
}
