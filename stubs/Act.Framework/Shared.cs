// Stands in for the Act! SDK (Act.Shared.dll, Act.Shared.ComponentModel): only the attributes the SmartField plug-in carries.
using System;

namespace Act.Shared.ComponentModel
{
	/// <summary>
	/// Marks a control that the Act! layout designer offers as a custom control.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class CustomControlAttribute : Attribute
	{
		public CustomControlAttribute(bool isCustomControl)
		{
			this.IsCustomControl = isCustomControl;
		}

		public bool IsCustomControl { get; private set; }
	}

	/// <summary>
	/// Tells the layout designer's toolbox to name the control by its static LayoutToolboxFriendlyName property.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class LayoutToolboxItemFriendlyNameAttribute : Attribute
	{
	}
}
