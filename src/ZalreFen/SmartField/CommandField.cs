/*
 * A layout button control that, on each click, checks a license and then starts an external
 * program using the configured path, arguments, working directory and shell and window options. It
 * can wait for that program to exit. Control flows from btnCalculate_Click to RunCommand, which
 * calls IsLicensed first and returns early if that fails. The properties only store values, and
 * RunCommand reads them at click time, so changes take effect on the next click. Errors are
 * reported to the user in message boxes rather than thrown to the caller.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Act.Shared.ComponentModel;

namespace ZalreFen.SmartField
{
	/// <summary>
	/// A button placed on a layout that runs a configured program when clicked.
	/// </summary>
	[CustomControl(true)]
	[LayoutToolboxItemFriendlyName]
	public partial class CommandField :  ContactBaseControl
	{
		/// <summary>
		/// The backing fields below are read only inside RunCommand, never on construction.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string	   _programPath					=	"";
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string	   _programArguments			 =	"";
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string		_workingDirectory				=	"";
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool		_useOSContext			 =	false;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool		_noWindow				=	false;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool		_blockWhileProcessing			=	false;
		/// <summary>
		/// When blocking, a value of zero or less means waiting with no time limit.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int		 _blockTimeoutSeconds			  =	0;
		/// <summary>
		/// Initializes a new instance of the <see cref="CommandField" /> class.
		/// </summary>
		public CommandField()
		{
			InitializeComponent();
			// These assignments override the field initializers (false and 0) so that new
			// instances match the DefaultValue attributes of true and 10.
			UseOSContext				=			true;
			BlockTimeoutSeconds		  =	  10;
		}

		/// <summary>
		/// Matches each single character that is not an ASCII letter or digit, so replacing matches
		/// with an empty string turns "A-1 b" into "A1b".
		/// </summary>
		public static Regex RegexAlphaNumericClean = new Regex("[^a-zA-Z0-9]");

		public static string LayoutToolboxFriendlyName
		{
			get { return "Command Field"; }
		}

		[Browsable(true), Category("Command Field"), DefaultValue(""), Description("The path to the program to execute")]
		public string ProgramPath
		{
			get { return _programPath; }
			set { _programPath = value; }
		}

		[Browsable(true), Category("Command Field"), DefaultValue(""), Description("The parameters to pass to the Program")]
		public string ProgramArguments
		{
			get { return _programArguments; }
			set { _programArguments = value; }
		}

		[Browsable(true), Category("Command Field"), DefaultValue(""),
		 Description("The working directory to invoke the command from. Uses the path of the command if not provided.")]
		public string WorkingDirectory
		{
			get { return _workingDirectory; }
			set { _workingDirectory = value; }
		}

		[Browsable(true), Category("Command Field"), DefaultValue(true), Description("Whether or not to use the operating system shell to start the process.")]
		public bool UseOSContext
		{
			get { return _useOSContext; }
			set { _useOSContext = value; }
		}

		[Browsable(true), Category("Command Field"), DefaultValue(false), Description("Whether or not to start the process without a window")]
		public bool NoWindow
		{
			get { return _noWindow; }
			set { _noWindow = value; }
		}

		[Browsable(true), Category("Command Field"), DefaultValue(false), Description("Whether to block the UI until the program has closed.")]
		public bool BlockWhileProcessing
		{
			get { return _blockWhileProcessing; }
			set { _blockWhileProcessing = value; }
		}

		[Browsable(true), Category("Command Field"), DefaultValue(10),
		 Description("When BlockWhileProcessing is set to true, do not wait longer than the supplied timeout.")]
		public int BlockTimeoutSeconds
		{
			get { return _blockTimeoutSeconds; }
			set { _blockTimeoutSeconds = value; }
		}

		[Browsable(true), Category("Command Field"), DefaultValue("Command"), Description("The text to display on the button.")]
		public string ButtonText
		{
			// Has no backing field and reads and writes the button's Text directly; its default of
			// "Command" is set in InitializeComponent.
			get { return btnCalculate.Text; }
			set { btnCalculate.Text = value; }
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Private Methods

		/// <summary>
		/// The license is revalidated only when there is no cached result or the last result
		/// failed, so after one success later clicks reuse it. Any exception during validation is
		/// shown to the user and treated as not licensed.
		/// </summary>
		private bool IsLicensed()
		{
			try
			{
				if(_licenseResult == null || !_licenseResult.Success)
				{
					_licensing = Licensing.Common.ZalreFenLicensing.CreateForCustom("SmartField");
					_licenseResult = _licensing.ValidateStandardOrSubscription(true);
				}

				if(!_licenseResult.Success)
				{
					var message = string.Format("Product is not activated and trial has expired. Please activate before continuing. Reason: {0}", _licenseResult.Message);
					MessageBox.Show(message, "Not Activated", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
				return true;
			}
			catch(Exception ex)
			{
				MessageBox.Show("Error while processing activation: " + ex.Message, "Activation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
		}

		private void RunCommand()
		{
			var notLicensed = !IsLicensed();
			if(notLicensed)
				return;

			FileInfo programFile = null;

			try
			{
				// The FileInfo constructor throws for an empty or malformed path, so the catch
				// below reports both that case and a missing file, together with the path that was
				// tried.
				programFile = new FileInfo(ProgramPath);
				if(programFile == null || !programFile.Exists)
				{
					throw new Exception("Unable to locate the Program.");
				}
			}
			catch(Exception ex)
			{
				MessageBox.Show(string.Format("{0}\n\nPath Attempted: {1}", ex.Message, ProgramPath),
				                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			try
			{
				// The working directory defaults to the program's own folder; any non-empty
				// WorkingDirectory replaces it without a check that it exists.
				var workingDirectory = programFile.Directory.FullName;
				if(!string.IsNullOrEmpty(WorkingDirectory))
				{
					workingDirectory = WorkingDirectory;
				}
			
				var startInfo = new ProcessStartInfo(programFile.FullName);
				startInfo.WorkingDirectory = workingDirectory;

				startInfo.CreateNoWindow	  =  NoWindow;
				// With UseShellExecute set to true, the CreateNoWindow setting above has no
				// effect, so NoWindow only matters when UseOSContext is false.
				startInfo.UseShellExecute		=	UseOSContext;

				startInfo.Arguments					=	ProgramArguments;
				// Process.Start can return null when no new process is started, which is why the
				// block below and Dispose check for null.
				var process							  =  Process.Start(startInfo);

				var block							  =  BlockWhileProcessing;
				if(block && process != null)
				{
					// For example, 10 seconds becomes WaitForExit(10000). When the timeout passes,
					// the method just continues and the program keeps running. Either wait blocks
					// the UI thread because it runs from the click handler.
					if(BlockTimeoutSeconds > 0)
					{
						process.WaitForExit(BlockTimeoutSeconds*1000);
					}
					else
					{
						process.WaitForExit();
					}
				}
				// Disposing releases only this side's process handle; it does not end the started
				// program.
				process?.Dispose();
			}
			catch(Exception ex)
			{
				// Launch failures are shown with the full command line so the configuration can be
				// checked.
				MessageBox.Show(string.Format("Error running command, please check the configuration and try again. \n\nError: {0}\n\nCommand: {1} {2}", ex.Message,
				                              programFile.FullName, ProgramArguments), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
		#endregion

		#region Event Handlers

		/// <summary>
		/// Handles the Click event of the btnCalculate control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
		private void btnCalculate_Click(object sender, EventArgs e)
		{
			RunCommand();
		}
		#endregion

		#region Private Fields

		private Button		btnCalculate;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// These fields keep the licensing object and its last result for the life of the control,
		/// which IsLicensed uses as its cache.
		/// </summary>
		private Licensing.Common.ZalreFenLicensing	 _licensing;
		private Licensing.Common.LicenseResult		  _licenseResult;
		#endregion
	}
}
