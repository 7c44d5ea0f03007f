// Stands in for the Act! SDK (Act.Framework.dll): only the members the SmartField plug-in and its host example call.
using Act.Framework.Contacts;

namespace Act.Framework
{
	/// <summary>
	/// The entry point of an Act! database: gives the contact manager with the contact fields the database defines.
	/// </summary>
	public class ActFramework
	{
		/// <summary>
		/// Creates a framework whose contacts carry the given fields.
		/// </summary>
		public ActFramework(params ContactFieldDescriptor[] contactFields)
		{
			this.Contacts = new ContactManager(contactFields);
		}

		/// <summary>
		/// The manager of the contacts and their field descriptors.
		/// </summary>
		public ContactManager Contacts { get; private set; }
	}
}
