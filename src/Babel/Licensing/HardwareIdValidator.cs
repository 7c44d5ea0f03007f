/*
 * Checks a hardware identifier string through HardwareId.IsValid, requiring non-null system
 * information at construction.
 */
using System;

using Babel.Licensing;

internal sealed class HardwareIdValidator {
	#region Fields

	private ISystemInformation systemInformation;

	#endregion

	public HardwareIdValidator(ISystemInformation systemInformation) {
		#region Fail-fast argument validations

		if(systemInformation == null) {
			throw new ArgumentNullException("systemInformation");
		}

		#endregion

		this.systemInformation = systemInformation;
	}

	public Boolean IsHardwareIdValid(String s) {
		try {
			return HardwareId.IsValid(s);
		}
		catch(Exception) {
			return false;
		}
	}
}
