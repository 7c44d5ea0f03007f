using System;
using System.Threading;
using Babel.Licensing;
using Licensing.Activator.UI;
using Licensing.Common;
using Licensing.Common.Serials;

// The library's short example: a key, a signed XML license validated, a serial made and checked,
// and the activation wizard run against the activation server at the URL given on the command line.
internal static class Program
{
	/// <summary>
	/// Returns 2 on a wrong argument count, 1 when the wizard ends in neither Success nor Failed
	/// within 60 seconds, else 0. Errors in the XML and serial steps are only printed.
	/// </summary>
	private static int Main(string[] args)
	{
		if (args.Length != 1)
		{
			Console.WriteLine("usage: LicensingExample <activation server URL, e.g. http://127.0.0.1:5080/v40/api/>");
			return 2;
		}

		// A key pair, and an XML license signed with it. Each step prints its error, if any, and the example goes on.
		var key = new RSASignature();
		// The key pair has to exist before SignWith, which signs with it. The manager below gets a
		// key rebuilt from ExportKeys(true), not this object.
		key.CreateKeyPair();
		try
		{
			ILicenseBuilder builder = new XmlLicense()
				.WithUniqueId("lic")
				.LicensedTo("Jane Doe", company: "Example Ltd")
				.ForProduct("Example", "1.0")
				.ExpiresAt(DateTime.Today.AddDays(30))
				.WithFeature("Standard", "The standard edition", null)
				.SignWith(key);
			string xml = builder.ToReadableString();
			Console.WriteLine(xml);

			// Validated with the public key only.
			var manager = new XmlLicenseManager { SignatureProvider = RSASignature.FromKeys(key.ExportKeys(true)) };
			XmlLicense license = manager.Validate(xml);
			Console.WriteLine("XML license {0} for {1}: valid until {2:d}", license.Id, license.Licensee.Name, license.ExpireDate);
			Console.WriteLine("Changed text valid: {0}", manager.IsValid(xml.Replace("Jane Doe", "John Doe")));
		}
		catch (Exception e)
		{
			Console.WriteLine("XML license: {0}: {1}", e.GetType().Name, e.Message);
		}

		// A serial, checked with the public key.
		try
		{
			// LicenseId and ExpireDays are set before the key pair and serial are made. The
			// checking manager gets only PublicKey.
			var serials = new SerialBuilder { LicenseId = 42, ExpireDays = 14 };
			serials.CreateKeyPair();
			string serial = serials.GenerateSerial(5);
			var serialManager = new SerialManager { PublicKey = serials.PublicKey };
			Console.WriteLine("Serial {0}: valid {1}, license {2}", serial, serialManager.IsValid(serial), serialManager.Validate(serial).Id);
		}
		catch (Exception e)
		{
			Console.WriteLine("Serial: {0}: {1}", e.GetType().Name, e.Message);
		}

		// The activation wizard with a product serial, against the server at the given URL.
		var generator = ZalreFenSerial.CreateStandard<SerialGenerator>("A7", '4');
		generator.AddToken(3, "l", SerialGenerator.TokenTypes.Numeric, "1234");
		string productSerial = generator.GetLicenseKey();

		// Set from ModeChanged once Success or Failed is reported. Main waits on it with a
		// 60-second limit.
		var done = new ManualResetEvent(false);
		var wizard = new ActivationWizard(ZalreFenLicensing.CreateForCustom("LicensingExample"), "Example", args[0]);
		wizard.Notify += (s, e) => Console.WriteLine("Wizard: {0}", e.Value);
		wizard.ModeChanged += (s, e) =>
		{
			Console.WriteLine("Wizard mode: {0}", wizard.CurrentMode);
			if (wizard.CurrentMode == ActivationWizard.Mode.Success || wizard.CurrentMode == ActivationWizard.Mode.Failed)
				done.Set();
		};
		// The serial is set between the two GoNext calls, and the wait follows the second.
		wizard.GoNext();
		wizard.SetSerial(productSerial);
		Console.WriteLine("Activating serial {0}", wizard.SerialNumber);
		wizard.GoNext();
		if (!done.WaitOne(TimeSpan.FromSeconds(60)))
		{
			Console.WriteLine("The wizard did not finish.");
			return 1;
		}
		Console.WriteLine("Activation: {0}", wizard.ActivationSuccess ? "activated" : wizard.ActivationError);
		return 0;
	}
}
