using System;
using System.Windows.Forms;
using Babel.Licensing;

namespace Licensing.Common.Restrictions
{
	/// <summary>
	/// Restricts a license to terminal server sessions: a terminal server serial (<see cref="Serials.FeatureIntent.Intent1"/>)
	/// is activated for each user, and its license is not valid outside a terminal server logon.
	/// </summary>
	public class TerminalServerRestriction : Restriction
	{
		public override string Name
		{
			get { return "TerminalServer"; }
		}

		/// <summary>
		/// Tells whether the program runs in a terminal server (remote desktop) logon.
		/// </summary>
		public static bool IsTerminalServer()
		{
			return SystemInformation.TerminalServerSession;
		}

		public override ValidationResult Validate(ILicenseContext context, Type type, object instance)
		{
			// Outside a terminal server session the license fails here without running the base
			// checks; inside one, the base restriction decides.
			if (!IsTerminalServer())
			{
				return ValidationResult.Invalid;
			}
			return base.Validate(context, type, instance);
		}
	}
}
