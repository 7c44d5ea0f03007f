// Stands in for the Act! SDK (Act.Framework.dll, Act.Framework.ComponentModel): only the members the SmartField plug-in and its host example call.
using System.ComponentModel;

namespace Act.Framework.ComponentModel
{
	/// <summary>
	/// The layout's component that gives the open <see cref="ActFramework"/>.
	/// </summary>
	public class FrameworkComponent : Component
	{
		public FrameworkComponent(ActFramework framework)
		{
			this.Framework = framework;
		}

		public ActFramework Framework { get; private set; }
	}

	/// <summary>
	/// The layout's component that holds the list of entities (contacts) the layout shows; bound controls bind to it when it connects.
	/// </summary>
	public class MutableEntityListComponent : Component
	{
		public delegate void ConnectedHandler();

		/// <summary>
		/// Raised when the component has been connected to its list.
		/// </summary>
		public event ConnectedHandler Connected;

		public MutableEntityListComponent(FrameworkComponent frameworkComponent)
		{
			this.FrameworkComponent = frameworkComponent;
		}

		public FrameworkComponent FrameworkComponent { get; private set; }

		/// <summary>
		/// The bindable list of entities, e.g. a <see cref="Act.Framework.Contacts.ContactList"/>; null until connected.
		/// </summary>
		public IBindingList MutableEntityList { get; private set; }

		/// <summary>
		/// Connects the component to a list, as Act! does when a layout opens a lookup, and raises <see cref="Connected"/>.
		/// </summary>
		public void Connect(IBindingList list)
		{
			this.MutableEntityList = list;
			ConnectedHandler handler = this.Connected;
			if (handler != null)
			{
				handler();
			}
		}
	}

	/// <summary>
	/// A layout control that the layout designer binds to a <see cref="MutableEntityListComponent"/>.
	/// </summary>
	public interface IMutableEntityListBoundControl
	{
		MutableEntityListComponent ListComponent { get; set; }
	}
}
