/*
 * Binds the control to the contact list of a MutableEntityListComponent through a CurrencyManager
 * and turns list events into virtual hooks that subclasses override. Setting ListComponent
 * subscribes to its Connected event. On connect, BindToListComponent gets the CurrencyManager,
 * wires PositionChanged (and ItemChanged when MonitorItemAltered is set), runs
 * PerformComponentBound and delivers the current contact to PerformContactChanged. Each position
 * change starts worker threads: one may run PerformContactChanging, and another waits the load
 * latency and delivers PerformContactChanged only if no newer position arrived meanwhile. Contact
 * field lookups by name are cached case-insensitively.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Act.Framework;
using Act.Framework.Contacts;
using Act.Framework.ComponentModel;
using Act.Framework.MutableEntities;
namespace ZalreFen.SmartField
{
	public partial class ContactBaseControl : BaseUserControl, IMutableEntityListBoundControl
	{
		#region Fields (11)
		/// <summary>
		/// Component whose Connected event triggers binding.
		/// </summary>
		private MutableEntityListComponent _listcomponent;
		/// <summary>
		/// Manager taken from BindingContext for the contact list; it stays null until
		/// BindToListComponent succeeds.
		/// </summary>
		private CurrencyManager _bindingmanager;
		/// <summary>
		/// True once binding produced a non-null manager; the contact hooks return early while it
		/// is false.
		/// </summary>
		private bool _wasbound = false;
		/// <summary>
		/// When true, WireBindingManager also subscribes to ItemChanged.
		/// </summary>
		private bool _monitoritemaltered = false;
		/// <summary>
		/// Milliseconds a worker thread waits before delivering a contact change; 0 delivers at
		/// once, as a false EnableLoadLatency does.
		/// </summary>
		private int _loadlatencymilliseconds = 250;
		/// <summary>
		/// Id of the newest pending delayed change; each newer change overwrites it. With positions
		/// A then B inside 250 ms, A's thread wakes, finds B here and skips delivery.
		/// </summary>
		private Guid _invokingitemidchanged = Guid.Empty;
		/// <summary>
		/// Last id seen by the PositionChanged handler, compared with the new id to decide whether
		/// PerformContactChanging should run.
		/// </summary>
		private Guid _invokeditemchanged = Guid.Empty;
		private object _invokeditemchangedlock = new object();
		private bool _invokeditemchangedrequested = false;
		[DebuggerBrowsableAttribute(DebuggerBrowsableState.Never)]
		private bool _enableloadlatency = true;
		/// <summary>
		/// Set when a changing notification starts and cleared in InvokeContactChanged's finally,
		/// so PerformContactChanging fires at most once until a changed delivery completes.
		/// </summary>
		private bool _contactchangedsuppress;
		/// <summary>
		/// Only successful lookups are stored, so names that fail to resolve are searched again on
		/// every call.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, MutableEntityFieldDescriptor> _contactfieldcache = new System.Collections.Generic.Dictionary<string, MutableEntityFieldDescriptor>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Static, so it is shared by every instance and serializes the initial changed delivery in
		/// BindToListComponent across all of them.
		/// </summary>
		private static object _bindinglock = new object();
		private static object _staticlock = new object();
		#endregion Fields

		#region Constructors (1)
		public ContactBaseControl()
		{
		}
		#endregion Contructors

		#region Properties (6)
		protected bool MonitorItemAltered
		{
			get { return this._monitoritemaltered; }
			// Handlers are removed before the flag changes and added after, so the ItemChanged
			// subscription matches the new value; nothing is rewired before binding.
			set
			{
				if (this._monitoritemaltered != value)
				{
					if (this._bindingmanager != null && this._wasbound)
						UnWireBindingManager(this._bindingmanager);
					this._monitoritemaltered = value;
					if (this._bindingmanager != null && this._wasbound)
						WireBindingManager(this._bindingmanager);
				}
			}
		}

		public MutableEntityListComponent ListComponent
		{
			get { return this._listcomponent; }
			// Only moves the Connected subscription; binding itself waits for the new component's
			// Connected event.
			set
			{
				if (this._listcomponent != value)
				{
					if (this._listcomponent != null)
						this.UnWireComponent(this._listcomponent);
					this._listcomponent = value;
					if (this._listcomponent != null)
						this.WireComponent(this._listcomponent);
				}
			}
		}

		public bool EnableLoadLatency
		{
			get { return this._enableloadlatency; }
			set { this._enableloadlatency = value; }
		}
		#endregion Properties

		#region Methods (16)
		protected virtual void WireComponent(MutableEntityListComponent listComponent)
		{
			if (listComponent != null)
			{
				listComponent.Connected += new MutableEntityListComponent.ConnectedHandler(listComponent_Connected);
			}
		}
		protected virtual void UnWireComponent(MutableEntityListComponent listComponent)
		{
			if (listComponent != null)
			{
				listComponent.Connected -= new MutableEntityListComponent.ConnectedHandler(listComponent_Connected);
			}
		}
		protected virtual void WireBindingManager(CurrencyManager bindingManager)
		{
			if (bindingManager != null)
			{
				bindingManager.PositionChanged += new EventHandler(bindingManager_PositionChanged);
				if (this._monitoritemaltered)
					bindingManager.ItemChanged += new ItemChangedEventHandler(bindingManager_ItemChanged);
			}
		}
		/// <summary>
		/// Both handlers are removed regardless of the flag, which covers whichever set
		/// WireBindingManager attached.
		/// </summary>
		protected virtual void UnWireBindingManager(CurrencyManager bindingManager)
		{
			if (bindingManager != null)
			{
				bindingManager.PositionChanged -= new EventHandler(bindingManager_PositionChanged);
				bindingManager.ItemChanged -= new ItemChangedEventHandler(bindingManager_ItemChanged);
			}
		}
		/// <summary>
		/// Runs on the UI thread through Invoke from a worker thread, before the new contact is
		/// delivered.
		/// </summary>
		protected virtual void PerformContactChanging()
		{
			//do nothing
		}
		protected virtual void PerformContactChanged(Contact contact)
		{
			//do nothing
		}
		protected virtual void PerformContactAltered(Contact contact)
		{
			//do nothing
		}
		protected virtual void PerformComponentBound()
		{
			//do nothing
		}
		protected virtual void ExtendedDispose(bool disposing)
		{
			//do nothing
		}
		/// <summary>
		/// Runs on a worker thread started by bindingManager_PositionChanged and marshals the hook
		/// to the UI thread when a handle exists.
		/// </summary>
		private void DelayInvokeContactChanged(Guid id)
		{
			try
			{
				if (!this._wasbound)
					return;
				if (!this.EnableLoadLatency || this._loadlatencymilliseconds == 0)
				{
					if (this.IsHandleCreated)
						this.Invoke(new ThreadStart(() => InvokeContactChanged(id)));
					else
						this.InvokeContactChanged(id);
				}
				else
				{
					// Debounce: record this id, sleep, then deliver only if no later position
					// change replaced it.
					this._invokingitemidchanged = id;
					Thread.Sleep(this._loadlatencymilliseconds);
					bool current = (this._invokingitemidchanged == id);
					if (current)
					{
						if (this.IsHandleCreated)
							this.Invoke(new ThreadStart(() => InvokeContactChanged(id)));
						else
							this.InvokeContactChanged(id);
					}
				}
			}
			catch (Exception ex)
			{
				this.TrackError("DelayInvokeContactChanged", ex);
			}
		}
		/// <summary>
		/// Delivers only when the bound contact still has the requested id or there is no current
		/// contact, which then reaches the hook as null.
		/// </summary>
		private void InvokeContactChanged(Guid id)
		{
			try
			{
				if (this._wasbound)
				{
					Contact contact = this.GetContactFromBinding();
					if (contact == null || contact.ID == id)
						this.PerformContactChanged(contact);
				}
			}
			catch (Exception ex)
			{
				this.TrackError("InvokeContactChanged", ex);
			}
			finally
			{
				// Reset even on failure so the next position change can raise
				// PerformContactChanging again.
				this._contactchangedsuppress = false;
			}
		}
		private void InvokePerformComponentBound()
		{
			try
			{
				// Off the UI thread the hook is queued with BeginInvoke and runs later; on it, the
				// hook runs immediately.
				if (base.InvokeRequired)
				{
					base.BeginInvoke(new Action(() => PerformComponentBound()));
				}
				else
				{
					this.PerformComponentBound();
				}
			}
			catch (Exception ex)
			{
				this.TrackError("InvokePerformComponentBound", ex);
			}
		}
		private void InvokeContactChanging()
		{
			try
			{
				// Invoke blocks the worker thread until the hook finishes; failures are only
				// logged as debug messages.
				this.Invoke(new Action(() => PerformContactChanging()));
			}
			catch (Exception ex)
			{
				this.TrackDebug("InvokeContactChanging", ex.Message);
			}
		}
		private void InvokeContactAltered()
		{
			try
			{
				if ((this._wasbound) && (this.Enabled))
				{
					// The contact is read on the calling thread and that value is passed to the
					// hook.
					Contact contact = GetContactFromBinding();
					if (this.InvokeRequired)
					{
						this.BeginInvoke(new Action(() => PerformContactAltered(contact)));
					}
					else
					{
						this.PerformContactAltered(contact);
					}
				}
			}
			catch (Exception ex)
			{
				this.TrackError("InvokeContactAltered", ex);
			}
		}
		private void BindToListComponent()
		{
			try
			{
				if (this._listcomponent != null)
				{
					if (this.BindingContext != null && !this.DesignMode)
					{
						// Only ContactList sources are bound; other lists leave the control
						// unbound.
						if (this._listcomponent.MutableEntityList is ContactList)
						{
							// The previous manager is unwired first so rebinding does not attach
							// the handlers twice.
							this.UnWireBindingManager(this._bindingmanager);
							this._bindingmanager = this.BindingContext[this._listcomponent.MutableEntityList] as CurrencyManager;
							this._wasbound = (this._bindingmanager != null);
							this.WireBindingManager(this._bindingmanager);
							this.InvokePerformComponentBound();
							object lockingobject = _bindinglock;
							bool lockTaken = false;
							try
							{
								System.Threading.Monitor.Enter(lockingobject, ref lockTaken);
								// Delivers the current contact right after binding, without load
								// latency, under the shared static lock.
								this.InvokeContactChanged(this.GetContactIDFromBinding());
							}
							finally
							{
								if (lockTaken) Monitor.Exit(lockingobject);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				this.TrackError("BindToListComponent", ex);
			}
		}
		/// <summary>
		/// Returns Current as a Contact while Position is above -1; with no current row, or on an
		/// exception, it returns null.
		/// </summary>
		protected Contact GetContactFromBinding()
		{
			try
			{
				if (this._bindingmanager != null)
				{
					int count = this._bindingmanager.Count;
					for (int i = 0; i <= count; i++)
					{
						if ((this._bindingmanager.Position > -1))
						{
							return this._bindingmanager.Current as Contact;
						}
					}
				}
				return null;
			}
			catch (Exception ex)
			{
				this.TrackDebug("GetContactFromBinding", ex.Message);
			}
			return null;
		}
		/// <summary>
		/// Returns Guid.Empty when there is no current contact.
		/// </summary>
		private Guid GetContactIDFromBinding()
		{
			try
			{
				Contact contact = this.GetContactFromBinding();
				if (contact != null)
					return contact.ID;
			}
			catch (Exception ex)
			{
				this.TrackDebug("GetContactIDFromBinding", ex.Message);
			}
			return System.Guid.Empty;
		}
		/// <summary>
		/// Returns null when the name cannot be resolved; when it resolves, contact must be
		/// non-null.
		/// </summary>
		protected object GetContactFieldValue(Contact contact, string name)
		{
			MutableEntityFieldDescriptor field = this.ContactFieldGetFromCache(name);
			if (field!= null)
			{
				return contact.Fields[field.Name, true];
			}
			return null;
			
		}
		protected string GetContactFieldStringValue(Contact contact, string name)
		{
			object fieldValue = null;
			bool valueFound = false;
			MutableEntityFieldDescriptor field = ContactFieldGetFromCache(name);
			if (field != null)
			{
				fieldValue = contact.Fields[field.Name, true];
				valueFound = (fieldValue != null);
				if (valueFound)
				{
					return fieldValue.ToString();
				}
			}
			return string.Empty;

		}
		/// <summary>
		/// Empty or null names return null and are never cached.
		/// </summary>
		protected MutableEntityFieldDescriptor ContactFieldGetFromCache(string name)
		{
			if(string.IsNullOrEmpty(name))
				return null;
			if (!this._contactfieldcache.ContainsKey(name))
			{
				MutableEntityFieldDescriptor field = this.ContactFieldGet(name);
				if(field != null)
				{
					this._contactfieldcache[name] = field;
					return field;
				}
				else
				{
					return null;
				}
			}
			else
			{
				return this._contactfieldcache[name];
			}
		}
		/// <summary>
		/// Needs ListComponent and its framework to be set. Tries, in order, "TBL_CONTACT." plus
		/// the name, plus the name with spaces as underscores, plus the name without spaces, then
		/// "Contact." plus the name, then a case-insensitive display-name scan. Errors are
		/// swallowed and the next attempt runs. For "Home Phone" the tries are TBL_CONTACT.Home
		/// Phone, TBL_CONTACT.Home_Phone, TBL_CONTACT.HomePhone and Contact.Home Phone.
		/// </summary>
		protected MutableEntityFieldDescriptor ContactFieldGet(string name)
		{
			if(string.IsNullOrEmpty(name))
				return null;
			ActFramework fm = this.ListComponent.FrameworkComponent.Framework;
			MutableEntityFieldDescriptor field = null;
			try { field = fm.Contacts.GetFieldDescriptor("TBL_CONTACT." + name, true); }
			catch { }
			try { if (field == null) field = fm.Contacts.GetFieldDescriptor("TBL_CONTACT." + name.Replace(" ", "_"), true); }
			catch { }
			try { if (field == null) field = fm.Contacts.GetFieldDescriptor("TBL_CONTACT." + name.Replace(" ", ""), true); }
			catch { }
			try { if (field == null) field = fm.Contacts.GetFieldDescriptor("Contact." + name, false); }
			catch { }
			try
			{
				if (field == null)
				{
					ContactFieldDescriptor[] fields = fm.Contacts.GetContactFieldDescriptors();
					if (fields != null)
					{
						// The loop keeps scanning after a match, so the last descriptor with a
						// matching display name wins.
						foreach (ContactFieldDescriptor f in fields)
						{
							bool foundField = (f.DisplayName.ToLower() == name.ToLower());
							if (foundField)
								field = f;
						}
					}
				}
			}
			catch { }
			return field;
		}
		#endregion Methods

		#region Event Handlers (5)
		private void listComponent_Connected()
		{
			this.BindToListComponent();
		}
		private void bindingManager_PositionChanged(object sender, EventArgs e)
		{
			// A disabled control ignores position changes, so _invokeditemchanged is not updated.
			if (!this.Enabled)
				return;
			object lockingobject = this._invokeditemchangedlock;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(lockingobject, ref lockTaken);
				Guid idFromBinding = GetContactIDFromBinding();
				// PerformContactChanging fires only for the first change in a round and only when
				// the id differs from the last one seen.
				if (!this._contactchangedsuppress)
				{
					this._contactchangedsuppress = true;
					bool changedvalues = this._invokeditemchanged != idFromBinding;
					if (changedvalues)
					{
						new System.Threading.Thread(() => InvokeContactChanging()).Start();
					}
				}
				this._invokeditemchanged = idFromBinding;
				// Every position change starts a delay thread; the debounce in
				// DelayInvokeContactChanged discards all but the newest.
				new System.Threading.Thread(() => DelayInvokeContactChanged(idFromBinding)).Start();
			}
			finally
			{
				if (lockTaken) Monitor.Exit(lockingobject);
			}
		}
		private void bindingManager_ItemChanged(object sender, ItemChangedEventArgs e)
		{
			// Reached only while MonitorItemAltered is true, since only then is this handler
			// wired.
			if (!this.Enabled)
				return;
			this.InvokeContactAltered();
		}
		#endregion Event Handlers
	}
}
