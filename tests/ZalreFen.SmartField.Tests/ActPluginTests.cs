/*
 * Tests an Act! plug-in's AutoField and ContactBaseControl against the in-memory Act! framework.
 * Each test binds a control on a form to a list of three contacts, then calls the control's
 * non-public methods by reflection through Call, which skips the licence check the buttons run
 * first. The first contact carries a Title of " R&D Lead " and an Account Code of "R&D-7", so the
 * template rows can show how outer spaces, ampersands and other non-alphanumerics are handled.
 * Other tests cover the licence refusal, tracking of the binding position, contact-changed
 * notices, and the connection strings a named host control supplies.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Act.Framework;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.MutableEntities;
using Act.UI;
using Licensing.Common;
using Xunit;
using ZalreFen.SmartField.Exchange;

namespace ZalreFen.SmartField.Tests
{
	/// <summary>
	/// The Act! plug-in on the Act! stand-in. The controls' buttons begin with the licence check, which refuses
	/// here (and would show a MessageBox), so the logic behind it is reached through the controls' own methods.
	/// </summary>
	public class ActPluginTests
	{
		/// <summary>
		/// Templates name fields by their display names (such as "Last Name"), while the field
		/// lookup test shows that column names resolve as well.
		/// </summary>
		private readonly ActFramework framework = new ActFramework(
			new ContactFieldDescriptor("TBL_CONTACT.FIRSTNAME", "First Name"),
			new ContactFieldDescriptor("TBL_CONTACT.LASTNAME", "Last Name"),
			new ContactFieldDescriptor("TBL_CONTACT.COMPANYNAME", "Company"),
			new ContactFieldDescriptor("TBL_CONTACT.TITLE", "Title"),
			new ContactFieldDescriptor("TBL_CONTACT.USER1", "Account Code"));
		private readonly ContactList contacts = new ContactList();

		public ActPluginTests()
		{
			// Most template rows read only this first contact, and its title has outer spaces and
			// an ampersand.
			this.contacts.Add(this.NewContact("Ada", "Lovelace", "Analytical Engines & Co", " R&D Lead "));
			this.contacts.Add(this.NewContact("Charles", "Babbage", "Difference Engines", "Inventor"));
			this.contacts.Add(this.NewContact("Grace", "Hopper", "Compilers", "Admiral"));
			// Only the first contact gets an Account Code, which the firstofwords row reads.
			this.contacts[0].Fields["TBL_CONTACT.USER1", true] = "R&D-7";
		}

		/// <summary>
		/// Contacts come from the framework's own Contacts, so their field names resolve against
		/// the five descriptors declared above.
		/// </summary>
		private Contact NewContact(string first, string last, string company, string title)
		{
			Contact contact = this.framework.Contacts.CreateContact();
			contact.Fields["TBL_CONTACT.FIRSTNAME", true] = first;
			contact.Fields["TBL_CONTACT.LASTNAME", true] = last;
			contact.Fields["TBL_CONTACT.COMPANYNAME", true] = company;
			contact.Fields["TBL_CONTACT.TITLE", true] = title;
			contact.Update();
			return contact;
		}

		/// <summary>
		/// The control goes on the form before the list is connected, and tests later move the
		/// position through form.BindingContext for the same list, which is the position the
		/// control follows.
		/// </summary>
		private MutableEntityListComponent Bind(ContactBaseControl control, Form form)
		{
			form.Controls.Add(control);
			var component = new MutableEntityListComponent(new FrameworkComponent(this.framework));
			control.ListComponent = component;
			component.Connect(this.contacts);
			return component;
		}

		/// <summary>
		/// Looks up a non-public instance method by name and unwraps TargetInvocationException, so
		/// that Assert.Throws&lt;Exception&gt;, which requires the exact type, sees the method's
		/// own exception and message.
		/// </summary>
		private static object Call(object target, string method, params object[] args)
		{
			try
			{
				return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
			}
			catch (TargetInvocationException ex)
			{
				throw ex.InnerException;
			}
		}

		[Fact]
		public void AutoField_BuildsItsButton()
		{
			using (var field = new AutoField())
			{
				// AutoField's only child is its button, and ButtonText reads and writes that
				// button's Text.
				var button = Assert.IsType<Button>(Assert.Single(field.Controls));
				Assert.Equal("Generate", field.ButtonText);
				field.ButtonText = "Make Code";
				Assert.Equal("Make Code", button.Text);
			}
		}

		/// <summary>
		/// Text outside tags is kept as written ("ID-" plus the first 3 of "Lovelace" gives
		/// "ID-Lov"), an unclosed "[Last" stays literal, and an unknown field gives "" (as in
		/// "xy"). With default flags, non-alphanumerics are dropped: firstofwords(1) over
		/// "Analytical Engines &amp; Co" gives "AEC", and [proper] gives "Analyticalenginesco". In
		/// firstofwords(2, Company, 2), the trailing 2 limits it to two words: "An"+"En",
		/// lower-cased, gives "anen".
		/// </summary>
		[Theory]
		[InlineData("[First Name]", false, false, false, "Ada")]
		[InlineData("ID-[first(3, Last Name)]", false, false, false, "ID-Lov")]
		[InlineData("[last(3, Last Name)][upper]", false, false, false, "ACE")]
		[InlineData("[firstofwords(1, Company)]", false, false, false, "AEC")]
		[InlineData("[firstofwords(2, Company, 2)][lower]", false, false, false, "anen")]
		[InlineData("[firstofwords(3, Account Code)]", false, false, true, "RND")]
		[InlineData("[first(2, First Name)][padleft(5, 0)]", false, false, false, "000Ad")]
		[InlineData("[first(2, First Name)][padright(4, x)]", false, false, false, "Adxx")]
		[InlineData("[Company][proper]", false, false, false, "Analyticalenginesco")]
		[InlineData("[first(3, Last Name)] [Last", false, false, false, "Lov [Last")]
		[InlineData("x[Nope]y", false, false, false, "xy")]
		[InlineData("[Title]", false, false, false, "RDLead")]
		[InlineData("[Title]", false, true, false, "R&D Lead")]
		[InlineData("[Title]", false, true, true, "RND Lead")]
		[InlineData("[Title]", true, true, false, " R&D Lead ")]
		[InlineData("[first(4, Title)]", false, false, true, "RNDL")]
		[InlineData("[first(4, Title)]", true, true, false, " R&D")]
		[InlineData("[last(3, Title)]", false, true, false, "ad")]
		public void Template_FillsTagsFromTheContact(string template, bool preserve, bool allowNonAlphaNumeric, bool ampersandToN, string expected)
		{
			using (var form = new Form())
			{
				var field = new AutoField { PreserveOuterSpaces = preserve, AllowNonAlphaNumeric = allowNonAlphaNumeric, ReplaceAmpersandWithN = ampersandToN };
				this.Bind(field, form);
				Assert.Equal(expected, Call(field, "GetStringValue", this.contacts[0], template));
			}
		}

		[Fact]
		public void LicenceCheck_RefusesWithoutLicenseFile()
		{
			// The product's licence file must not be on the test machine, because the expected
			// refusal depends on that.
			string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanteNix", "SmartField", "ZalreFen4.licenses");
			Assert.False(File.Exists(file));

			LicenseResult result = ZalreFenLicensing.CreateForCustom("SmartField").ValidateStandardOrSubscription(true);

			Assert.False(result.Success);
			Assert.Equal("Unable to locate license file. Please verify proper installation and try again.", result.Message);
		}

		[Fact]
		public void Binding_FollowsTheCurrentContactAndFindsFields()
		{
			using (var form = new Form())
			{
				var field = new AutoField();
				this.Bind(field, form);
				// A fresh binding sits at position 0, so the control reports the first contact.
				Assert.Same(this.contacts[0], Call(field, "GetContactFromBinding"));

				form.BindingContext[this.contacts].Position = 2;
				Assert.Same(this.contacts[2], Call(field, "GetContactFromBinding"));

				// Lookups accept a display name or a lower-case column name without the table
				// prefix, and an unknown name gives null, which ?. passes through.
				Func<string, string> find = name => ((MutableEntityFieldDescriptor)Call(field, "ContactFieldGet", name))?.Name;
				Assert.Equal("TBL_CONTACT.LASTNAME", find("lastname"));
				Assert.Equal("TBL_CONTACT.LASTNAME", find("Last Name"));
				Assert.Equal("TBL_CONTACT.USER1", find("Account Code"));
				Assert.Null(find("Nickname"));
			}
		}

		/// <summary>
		/// Records every contact-changed call in a BlockingCollection, so the test can wait up to
		/// five seconds for each notice instead of relying on it arriving before the next line.
		/// </summary>
		private class Probe : ContactBaseControl
		{
			public readonly BlockingCollection<string> Seen = new BlockingCollection<string>();

			protected override void PerformContactChanged(Contact contact)
			{
				this.Seen.Add("changed " + contact.Fields["TBL_CONTACT.FIRSTNAME", true]);
			}
		}

		[Fact]
		public void ContactChanges_ReachTheControl()
		{
			using (var form = new Form())
			{
				var probe = new Probe();
				// Binding alone raises a notice for the current contact, Ada.
				this.Bind(probe, form);
				string seen;
				Assert.True(probe.Seen.TryTake(out seen, 5000));
				Assert.Equal("changed Ada", seen);

				form.BindingContext[this.contacts].Position = 1;
				Assert.True(probe.Seen.TryTake(out seen, 5000));
				Assert.Equal("changed Charles", seen);
				// After a change, the base class's private _contactchangedsuppress flag has to
				// return to false within five seconds.
				FieldInfo suppress = typeof(ContactBaseControl).GetField("_contactchangedsuppress", BindingFlags.Instance | BindingFlags.NonPublic);
				Assert.True(SpinWait.SpinUntil(() => !(bool)suppress.GetValue(probe), 5000));
			}
		}

		/// <summary>
		/// Stands in for the host control. It records the connection type it is asked for and
		/// returns a string that fails to open, so the test sees the connect error rather than a
		/// result.
		/// </summary>
		public class HostZalreFen : Control
		{
			public string AskedFor;

			public string GetConnectionString(string connectionType)
			{
				this.AskedFor = connectionType;
				return "NoSuchKeyword=" + connectionType;
			}
		}

		[Fact]
		public void Host_GivesTheConnectionStringOfIHostZalreFen()
		{
			using (var app = new ActApplication())
			{
				// Giving the control this key as its Name and placing it in the app's Controls is
				// how IsZalreFenAvailable finds the host here.
				var host = new HostZalreFen { Name = ZalreFenAssumptions.IHOST_ZALREFEN_KEY };
				app.Controls.Add(host);
				Assert.True(ZalreFenHost.IsZalreFenAvailable(app));
				Assert.Equal("NoSuchKeyword=reporting", ZalreFenHost.GetZalreFenConnectionString(app, "reporting"));

				// The zalrefen tag asks the host for the connection of its ZalreFenConnectionType and opens it.
				var field = new AutoField { ZalreFenConnectionType = "crm" };
				this.Bind(field, app);
				var ex = Assert.Throws<Exception>(() => Call(field, "GetStringValue", this.contacts[0], "[zalrefen(AccountCode)]"));
				Assert.StartsWith("Error Connecting To Database: ", ex.Message);
				// The host is asked for the field's ZalreFenConnectionType, "crm", not the
				// "reporting" type used above.
				Assert.Equal("crm", host.AskedFor);
			}
		}

		[Fact]
		public void Host_WithoutIHostZalreFen_TheZalreFenTagFails()
		{
			// A host found on another Act! window is not taken for this one's.
			using (var other = new ActApplication())
			{
				// This window is disposed before the second one is created, so its host is the
				// only one that exists anywhere.
				other.Controls.Add(new HostZalreFen { Name = ZalreFenAssumptions.IHOST_ZALREFEN_KEY });
				Assert.True(ZalreFenHost.IsZalreFenAvailable(other));
			}
			using (var app = new ActApplication())
			{
				var field = new AutoField();
				this.Bind(field, app);
				Assert.False(ZalreFenHost.IsZalreFenAvailable(app));
				// With no host, the connection string is empty rather than an exception.
				Assert.Equal(string.Empty, ZalreFenHost.GetZalreFenConnectionString(app, "reporting"));

				// The First Name tag that comes first does not make the call return a partial
				// value: the whole call throws.
				var ex = Assert.Throws<Exception>(() => Call(field, "GetStringValue", this.contacts[0], "[First Name][zalrefen(AccountCode)]"));
				Assert.StartsWith("Attempting to use ZalreFen Feature but ZalreFen is not loaded or unavailable.", ex.Message);
			}
		}
	}
}
