// Stands in for the Act! SDK (Act.Framework.dll, Act.Framework.Contacts): only the members the SmartField plug-in and its host example call.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Act.Framework.MutableEntities;

namespace Act.Framework.Contacts
{
	/// <summary>
	/// Describes a contact field: its real name ("TBL_CONTACT.COLUMN") and the name users see.
	/// </summary>
	public class ContactFieldDescriptor : MutableEntityFieldDescriptor
	{
		public ContactFieldDescriptor(string name, string displayName)
			: base(name)
		{
			this.DisplayName = displayName;
		}

		public string DisplayName { get; private set; }
	}

	/// <summary>
	/// Holds the contact fields of the database and creates contacts.
	/// </summary>
	public class ContactManager
	{
		/// <summary>The display name of the contact table, used in display-name lookups ("Contact.First Name").</summary>
		private const string TableDisplayName = "Contact";

		private readonly ContactFieldDescriptor[] fields;

		internal ContactManager(ContactFieldDescriptor[] fields)
		{
			this.fields = fields ?? new ContactFieldDescriptor[0];
		}

		/// <summary>
		/// Finds a field by its real name ("TBL_CONTACT.COLUMN") when <paramref name="realName"/> is true,
		/// otherwise by "Contact." and its display name. Throws when no field has that name, as Act! does.
		/// </summary>
		public ContactFieldDescriptor GetFieldDescriptor(string name, bool realName)
		{
			ContactFieldDescriptor field = this.fields.FirstOrDefault(f => string.Equals(name,
				realName ? f.Name : TableDisplayName + "." + f.DisplayName, StringComparison.OrdinalIgnoreCase));
			if (field == null)
			{
				throw new ArgumentException(string.Format("The field '{0}' does not exist.", name), "name");
			}
			return field;
		}

		public ContactFieldDescriptor[] GetContactFieldDescriptors()
		{
			return (ContactFieldDescriptor[])this.fields.Clone();
		}

		/// <summary>
		/// Creates a new contact whose fields are those of this manager.
		/// </summary>
		public Contact CreateContact()
		{
			return new Contact(this);
		}
	}

	/// <summary>
	/// An Act! contact: its fields are read and written by name; <see cref="Update"/> saves them and tells the lists that hold the contact.
	/// </summary>
	public class Contact : INotifyPropertyChanged
	{
		internal Contact(ContactManager manager)
		{
			this.ID = Guid.NewGuid();
			this.Fields = new ContactFieldCollection(manager);
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public Guid ID { get; private set; }

		public ContactFieldCollection Fields { get; private set; }

		/// <summary>
		/// Commits the values set through <see cref="Fields"/>: the contact lists that hold the contact report it as changed, so bound views refresh.
		/// </summary>
		public void Update()
		{
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs("Fields"));
			}
		}
	}

	/// <summary>
	/// The field values of a contact, reached by the field's real name or by "Contact." and its display name.
	/// </summary>
	public class ContactFieldCollection
	{
		private readonly ContactManager manager;
		private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		internal ContactFieldCollection(ContactManager manager)
		{
			this.manager = manager;
		}

		public object this[string name, bool realName]
		{
			get
			{
				object value;
				this.values.TryGetValue(this.manager.GetFieldDescriptor(name, realName).Name, out value);
				return value;
			}
			set
			{
				this.values[this.manager.GetFieldDescriptor(name, realName).Name] = value;
			}
		}
	}

	/// <summary>
	/// A list of contacts that WinForms binds to (a CurrencyManager walks it); a contact's Update raises ListChanged (ItemChanged).
	/// </summary>
	public class ContactList : BindingList<Contact>
	{
	}
}
