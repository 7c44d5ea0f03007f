// Stands in for the Act! SDK (Act.UI.dll): the Act! main window that hosts the layouts and the add-ins' controls.
using System.Windows.Forms;

namespace Act.UI
{
	/// <summary>
	/// The Act! application window. Add-ins put their controls among its controls (ZalreFen's is named "IHostZalreFen").
	/// </summary>
	public class ActApplication : Form
	{
	}
}
