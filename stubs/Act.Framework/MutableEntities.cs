// Stands in for the Act! SDK (Act.Framework.dll, Act.Framework.MutableEntities): only the members the SmartField plug-in calls.
namespace Act.Framework.MutableEntities
{
	/// <summary>
	/// Describes a field of an Act! entity by its real name ("TABLE.COLUMN").
	/// </summary>
	public class MutableEntityFieldDescriptor
	{
		public MutableEntityFieldDescriptor(string name)
		{
			this.Name = name;
		}

		/// <summary>
		/// The real name of the field, e.g. "TBL_CONTACT.FIRSTNAME".
		/// </summary>
		public string Name { get; private set; }
	}
}
