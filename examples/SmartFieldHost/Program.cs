/*
 * Builds a contact framework with four fields and three saved contacts, then shows a window
 * holding an AutoField and a CommandField that share one list component. The list component is
 * connected to the contacts only when the window loads, and Application.Run keeps the message loop
 * going until the window closes. The first command-line argument, if given, replaces the
 * CommandField's program, and any further arguments replace its arguments.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Act.Framework;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.UI;
using ZalreFen.SmartField;

namespace SmartFieldHost
{
	/// <summary>
	/// Does Act!'s part for the SmartField plug-in with the Act! stand-in: opens a contact layout holding
	/// an AutoField and a CommandField bound to a list of contacts.
	/// Usage: SmartFieldHost [program [arguments]] (the CommandField's program; /bin/echo or notepad by default).
	/// </summary>
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			Application.EnableVisualStyles();

			var framework = new ActFramework(
				new ContactFieldDescriptor("TBL_CONTACT.FIRSTNAME", "First Name"),
				new ContactFieldDescriptor("TBL_CONTACT.LASTNAME", "Last Name"),
				new ContactFieldDescriptor("TBL_CONTACT.COMPANYNAME", "Company"),
				new ContactFieldDescriptor("TBL_CONTACT.USER1", "Account Code"));
			var contacts = new ContactList();
			contacts.Add(NewContact(framework, "Ada", "Lovelace", "Analytical Engines & Co"));
			contacts.Add(NewContact(framework, "Charles", "Babbage", "Difference Engines Ltd"));
			contacts.Add(NewContact(framework, "Grace", "Hopper", "Compilers Inc"));

			var listComponent = new MutableEntityListComponent(new FrameworkComponent(framework));
			var autoField = new AutoField
			{
				Location = new Point(12, 12),
				TemplateFirst = "[first(3, Last Name)][upper]",
				TemplateSecond = "[firstofwords(1, Company)]",
				TemplateThird = "-[first(2, First Name)][padright(5, 0)][upper]",
				FieldName = "Account Code",
				ListComponent = listComponent
			};
			// The directory separator decides the default. A '/' picks /bin/echo with the argument
			// "SmartField"; any other separator picks notepad.exe in the system directory with no
			// arguments.
			bool unix = Path.DirectorySeparatorChar == '/';
			var commandField = new CommandField
			{
				Location = new Point(100, 12),
				ProgramPath = args.Length > 0 ? args[0] : unix ? "/bin/echo" : Path.Combine(Environment.SystemDirectory, "notepad.exe"),
				ProgramArguments = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : unix ? "SmartField" : "",
				ListComponent = listComponent
			};

			var app = new ActApplication { Text = "Act! - Contact Detail (SmartField)", ClientSize = new Size(320, 60) };
			app.Controls.Add(autoField);
			app.Controls.Add(commandField);
			// Connect runs in Load, so the contacts reach both fields only after they have been
			// added to the form.
			app.Load += (sender, e) => listComponent.Connect(contacts);
			Application.Run(app);
		}

		private static Contact NewContact(ActFramework framework, string firstName, string lastName, string company)
		{
			Contact contact = framework.Contacts.CreateContact();
			contact.Fields["TBL_CONTACT.FIRSTNAME", true] = firstName;
			// Only first name, last name and company are set. USER1, shown as "Account Code", is
			// the field the AutoField names in FieldName.
			contact.Fields["TBL_CONTACT.LASTNAME", true] = lastName;
			contact.Fields["TBL_CONTACT.COMPANYNAME", true] = company;
			contact.Update();
			return contact;
		}
	}
}
