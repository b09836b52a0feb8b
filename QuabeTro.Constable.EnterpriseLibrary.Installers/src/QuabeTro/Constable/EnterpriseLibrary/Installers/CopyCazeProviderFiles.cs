/*
 * Copies a fixed set of provider directories and two root files from the folder above the running
 * assembly into a "QuabeTro" subfolder of a chosen Enterprise Library directory. On load the form
 * checks that those source items exist and that Constable is installed. It then starts a timer
 * whose tick searches for the Enterprise Library directory, beginning at the typed path, the last
 * target recorded in the registry, or Program Files, and recognising the directory by its
 * src\Security.sln. The _searching and _copying flags disable the controls through RefreshUIState,
 * which also runs on every Application.Idle, and they block closing. Copy builds parallel source
 * and target lists for one shell copy; on success the target is stored in the registry, announced,
 * and opened.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

using Microsoft.Win32;

using QuabeTro.Windows.Forms;

using ShellLib;

namespace QuabeTro.Constable.EnterpriseLibrary.Installers
{
	public class CopyCazeProviderFiles : Form
	{
		private System.Windows.Forms.ToolTip _toolTip;
		private System.Windows.Forms.Label _entLibInstallDirLabel;
		private System.Windows.Forms.TextBox _entLibInstallDir;
		private System.Windows.Forms.Button _browseEntLibInstallDir;
		private QuabeTro.Windows.Forms.RichTextLabel _copyrightText;
		private QuabeTro.Windows.Forms.RichTextLabel _overviewText;
		private System.Windows.Forms.Button _copyCazeProvider;
		private QuabeTro.Windows.Forms.RichTextLabel _copyCazeProviderLabel;
		private System.Windows.Forms.Timer _initTimer;
		private QuabeTro.Windows.Forms.RichTextLabel _infoText;
		private System.Windows.Forms.Label _searchDirectoryLabel;
		private System.Windows.Forms.PictureBox _cazeLogo;
		private System.Windows.Forms.LinkLabel _viewReadMe;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Holds the last validation result for the text box path or the browse dialog choice;
		/// together with the idle state it decides whether Copy and its label are shown.
		/// </summary>
		bool _entLibInstallDirectoryValidated;
		/// <summary>
		/// Starts true so controls stay disabled and closing is refused until the first search
		/// finishes or loading aborts.
		/// </summary>
		private bool _searching = true;
		/// <summary>
		/// Raised around the browse dialog's text assignment so TextChanged does not re-validate
		/// silently and turn a user-confirmed directory back to false.
		/// </summary>
		private bool _freezeValidation;
		/// <summary>
		/// Set by Escape and polled by the recursive search after each Application.DoEvents.
		/// </summary>
		private bool _searchCancelled;
		private bool _copying;

		/// <summary>
		/// Paths relative to the install directory; each must exist for the tool to run, and each
		/// is copied recursively.
		/// </summary>
		private readonly string[] _cazeProviderDirectories = new string[]
			{
				"QuabeTro.Constable.EnterpriseLibrary",
				"QuabeTro.Constable.EnterpriseLibrary.Design",
				"QuabeTro.Constable.EnterpriseLibrary.QuickStartCS",
				"QuabeTro.Constable.PolicyEditor"
			};

		/// <summary>
		/// Root-level files that must exist beside the directories; they are copied to the target
		/// root.
		/// </summary>
		private readonly string[] _cazeProviderFiles = new string[]
			{
				"MASTER-CAZE-EntLib.sln",
				"MASTER-CAZE-EntLib.suo"
			};
		/// <summary>
		/// Registry value under HKLM Software\QuabeTro\Constable\EntLib holding the last successful
		/// target directory.
		/// </summary>
		private readonly string CopyFilesTargetDirectoryRegistryValueName = "EntLibTargetDirs";

		public CopyCazeProviderFiles()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof (CopyCazeProviderFiles));
      this.components = new System.ComponentModel.Container();
      this._overviewText = new QuabeTro.Windows.Forms.RichTextLabel();
      this._copyCazeProvider = new System.Windows.Forms.Button();
      this._toolTip = new System.Windows.Forms.ToolTip(this.components);
      this._browseEntLibInstallDir = new System.Windows.Forms.Button();
      this._viewReadMe = new System.Windows.Forms.LinkLabel();
      this._entLibInstallDir = new System.Windows.Forms.TextBox();
      this._entLibInstallDirLabel = new System.Windows.Forms.Label();
      this._copyrightText = new QuabeTro.Windows.Forms.RichTextLabel();
      this._initTimer = new System.Windows.Forms.Timer(this.components);
      this._infoText = new QuabeTro.Windows.Forms.RichTextLabel();
      this._copyCazeProviderLabel = new QuabeTro.Windows.Forms.RichTextLabel();
      this._searchDirectoryLabel = new System.Windows.Forms.Label();
      this._cazeLogo = new System.Windows.Forms.PictureBox();
      this.SuspendLayout();
      //
      // _overviewText
      //
      this._overviewText.BackColor = System.Drawing.SystemColors.Window;
      this._overviewText.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this._overviewText.Location = new System.Drawing.Point(72, 16);
      this._overviewText.Name = "_overviewText";
      this._overviewText.RtfResourceName = "QuabeTro.Constable.EnterpriseLibrary.Installers.s_Overview.rtf";
      this._overviewText.Size = new System.Drawing.Size(528, 56);
      this._overviewText.TabIndex = 0;
      this._overviewText.TabStop = false;
      //
      // _copyCazeProvider
      //
      this._copyCazeProvider.BackColor = System.Drawing.SystemColors.Control;
      this._copyCazeProvider.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this._copyCazeProvider.ForeColor = System.Drawing.SystemColors.ControlText;
      this._copyCazeProvider.Location = new System.Drawing.Point(520, 192);
      this._copyCazeProvider.Name = "_copyCazeProvider";
      this._copyCazeProvider.Size = new System.Drawing.Size(80, 25);
      this._copyCazeProvider.TabIndex = 6;
      this._copyCazeProvider.Text = "&Copy";
      this._toolTip.SetToolTip(this._copyCazeProvider, "Copy CAZE Provider files to the Enterprise Library directory");
      this._copyCazeProvider.Click += new System.EventHandler(this._copyCazeProvider_Click);
      //
      // _browseEntLibInstallDir
      //
      this._browseEntLibInstallDir.BackColor = System.Drawing.SystemColors.Control;
      this._browseEntLibInstallDir.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this._browseEntLibInstallDir.ForeColor = System.Drawing.SystemColors.ControlText;
      this._browseEntLibInstallDir.Location = new System.Drawing.Point(520, 88);
      this._browseEntLibInstallDir.Name = "_browseEntLibInstallDir";
      this._browseEntLibInstallDir.Size = new System.Drawing.Size(80, 25);
      this._browseEntLibInstallDir.TabIndex = 3;
      this._browseEntLibInstallDir.Text = "&Browse...";
      this._toolTip.SetToolTip(this._browseEntLibInstallDir, "Browse the file system to locate the Enterprise Library installation directory");
      this._browseEntLibInstallDir.Click += new System.EventHandler(this._browseEntLibInstallDir_Click);
      //
      // _viewReadMe
      //
      this._viewReadMe.AutoSize = true;
      this._viewReadMe.Location = new System.Drawing.Point(16, 256);
      this._viewReadMe.Name = "_viewReadMe";
      this._viewReadMe.Size = new System.Drawing.Size(47, 16);
      this._viewReadMe.TabIndex = 14;
      this._viewReadMe.TabStop = true;
      this._viewReadMe.Text = "ReadMe";
      this._viewReadMe.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this._toolTip.SetToolTip(this._viewReadMe, "Open the CAZE Provider ReadMe.html file in your default browser");
      this._viewReadMe.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this._viewReadMe_LinkClicked);
      //
      // _entLibInstallDir
      //
      this._entLibInstallDir.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this._entLibInstallDir.Location = new System.Drawing.Point(16, 88);
      this._entLibInstallDir.Name = "_entLibInstallDir";
      this._entLibInstallDir.Size = new System.Drawing.Size(496, 20);
      this._entLibInstallDir.TabIndex = 2;
      this._entLibInstallDir.Text = "";
      this._toolTip.SetToolTip(this._entLibInstallDir, "Specify the location of the Enterprise Library installation directory");
      this._entLibInstallDir.TextChanged += new System.EventHandler(this._entLibInstallDir_TextChanged);
      //
      // _entLibInstallDirLabel
      //
      this._entLibInstallDirLabel.Location = new System.Drawing.Point(16, 72);
      this._entLibInstallDirLabel.Name = "_entLibInstallDirLabel";
      this._entLibInstallDirLabel.Size = new System.Drawing.Size(208, 23);
      this._entLibInstallDirLabel.TabIndex = 1;
      this._entLibInstallDirLabel.Text = "&Enterprise Library installation directory:";
      //
      // _copyrightText
      //
      this._copyrightText.BackColor = System.Drawing.SystemColors.Window;
      this._copyrightText.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this._copyrightText.Location = new System.Drawing.Point(224, 256);
      this._copyrightText.Name = "_copyrightText";
      this._copyrightText.RtfResourceName = "QuabeTro.Constable.EnterpriseLibrary.Installers.s_Copyright.rtf";
      this._copyrightText.Size = new System.Drawing.Size(384, 16);
      this._copyrightText.TabIndex = 7;
      this._copyrightText.TabStop = false;
      //
      // _initTimer
      //
      this._initTimer.Interval = 200;
      this._initTimer.Tick += new System.EventHandler(this._initTimer_Tick);
      //
      // _infoText
      //
      this._infoText.BackColor = System.Drawing.SystemColors.Window;
      this._infoText.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this._infoText.Location = new System.Drawing.Point(16, 112);
      this._infoText.Name = "_infoText";
      this._infoText.RtfResourceName = "QuabeTro.Constable.EnterpriseLibrary.Installers.s_Searching.rtf";
      this._infoText.Size = new System.Drawing.Size(584, 72);
      this._infoText.TabIndex = 4;
      this._infoText.TabStop = false;
      //
      // _copyCazeProviderLabel
      //
      this._copyCazeProviderLabel.BackColor = System.Drawing.SystemColors.Window;
      this._copyCazeProviderLabel.BorderStyle = System.Windows.Forms.BorderStyle.None;
      this._copyCazeProviderLabel.Location = new System.Drawing.Point(16, 192);
      this._copyCazeProviderLabel.Name = "_copyCazeProviderLabel";
      this._copyCazeProviderLabel.RtfResourceName = "QuabeTro.Constable.EnterpriseLibrary.Installers.s_CopyFiles.rtf";
      this._copyCazeProviderLabel.Size = new System.Drawing.Size(496, 21);
      this._copyCazeProviderLabel.TabIndex = 5;
      this._copyCazeProviderLabel.TabStop = false;
      //
      // _searchDirectoryLabel
      //
      this._searchDirectoryLabel.Location = new System.Drawing.Point(16, 192);
      this._searchDirectoryLabel.Name = "_searchDirectoryLabel";
      this._searchDirectoryLabel.Size = new System.Drawing.Size(584, 56);
      this._searchDirectoryLabel.TabIndex = 8;
      //
      // _cazeLogo
      //
      this._cazeLogo.Image = ((System.Drawing.Image) (resources.GetObject("_cazeLogo.Image")));
      this._cazeLogo.Location = new System.Drawing.Point(8, 2);
      this._cazeLogo.Name = "_cazeLogo";
      this._cazeLogo.Size = new System.Drawing.Size(64, 64);
      this._cazeLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
      this._cazeLogo.TabIndex = 9;
      this._cazeLogo.TabStop = false;
      //
      // CopyCazeProviderFiles
      //
      this.AcceptButton = this._copyCazeProvider;
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.BackColor = System.Drawing.SystemColors.Window;
      this.ClientSize = new System.Drawing.Size(618, 279);
      this.Controls.Add(this._viewReadMe);
      this.Controls.Add(this._copyCazeProviderLabel);
      this.Controls.Add(this._copyrightText);
      this.Controls.Add(this._browseEntLibInstallDir);
      this.Controls.Add(this._entLibInstallDir);
      this.Controls.Add(this._entLibInstallDirLabel);
      this.Controls.Add(this._copyCazeProvider);
      this.Controls.Add(this._overviewText);
      this.Controls.Add(this._infoText);
      this.Controls.Add(this._searchDirectoryLabel);
      this.Controls.Add(this._cazeLogo);
      this.ForeColor = System.Drawing.SystemColors.WindowText;
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.KeyPreview = true;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "CopyCazeProviderFiles";
      this.Text = "CAZE Authorization Provider CopyFiles Tool";
      this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.CopyCazeProviderFiles_KeyDown);
      this.Closing += new System.ComponentModel.CancelEventHandler(this.CopyCazeProviderFiles_Closing);
      this.Load += new System.EventHandler(this.CopyCazeProviderFiles_Load);
      this.ResumeLayout(false);
    }
		#endregion

		#region Private methods
		/// <summary>
		/// Takes the directory from the InstallDir value, falling back to Program
		/// Files\QuabeTro\Constable when the key is absent or the stored directory does not exist.
		/// Constable counts as installed only if that directory's bin folder holds both DLLs. Any
		/// exception is traced and yields false.
		/// </summary>
		private bool IsCazeInstalled()
		{
			try
			{
				string installDir = null;
				using (RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\QuabeTro\\Constable", false))
				{
					if (rk == null)
						installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"QuabeTro\Constable");
					else
					{
						object value = rk.GetValue("InstallDir");
						// A missing or non-string value leaves installDir null, so the method
						// returns false below instead of trying the Program Files fallback.
						if (value != null && value.GetType().Equals(typeof(string)))
						{
							installDir = (string) value;
							if (!Directory.Exists(installDir))
								installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"QuabeTro\Constable");
						}
					}
				}

				if (installDir == null || !Directory.Exists(installDir))
				{
					return false;
				}
					
				string binDirectory = Path.Combine(installDir, "bin");
				if (!Directory.Exists(binDirectory))
				{
					return false;
				}

				string cazeDll = Path.Combine(binDirectory, "QuabeTro.Constable.dll");
				string commonDll = Path.Combine(binDirectory, "QuabeTro.Common.dll");
				return (File.Exists(cazeDll) && File.Exists(commonDll));
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.ToString());
				return false;
			}
		}

		private bool IsThisRunningFromCorrectLocation()
		{
			string installDir = GetInstallDirectory();
			
			foreach (string p in _cazeProviderDirectories)
			{
				string fullPath = Path.Combine(installDir, p);
				if (!Directory.Exists(fullPath))
					return false;
			}

			foreach (string p in _cazeProviderFiles)
			{
				string fullPath = Path.Combine(installDir, p);
				if (!File.Exists(fullPath))
					return false;
			}

			return true;
		}

		/// <summary>
		/// Assumes the assembly sits one level below the install root; for example,
		/// C:\X\bin\tool.exe gives C:\X.
		/// </summary>
		private string GetInstallDirectory()
		{
			string binDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			DirectoryInfo dirInfo = new DirectoryInfo(binDirectory);
			return dirInfo.Parent.FullName;
		}

		/// <summary>
		/// For example, the text C:\EntLib gives the target C:\EntLib\QuabeTro.
		/// </summary>
		private string GetTargetDirectory()
		{
			return Path.Combine(_entLibInstallDir.Text, "QuabeTro");
		}

		/// <summary>
		/// Depth-first, pre-order search that returns the first directory containing the marker,
		/// testing a directory before its children. Each call updates the label and pumps messages
		/// so Escape can set _searchCancelled. After that, every remaining call returns null right
		/// after its DoEvents, so the search unwinds without testing further directories. A
		/// non-recursive call checks only rootDirectory.
		/// </summary>
		private string GetEntLibInstallDirectory(string rootDirectory, bool recurse)
		{
			if (rootDirectory == null || !Directory.Exists(rootDirectory))
				return null;

			_searchDirectoryLabel.Text = "Searching " + rootDirectory;
			Application.DoEvents();
			if (_searchCancelled)
				return null;

			if (ContainsEntLibCoreFiles(rootDirectory))
				return rootDirectory;

			if (!recurse)
				return null;

			string[] subDirs;
			try
			{
				// Unreadable directories are skipped while their siblings are still searched.
				subDirs = Directory.GetDirectories(rootDirectory);
			}
			catch (UnauthorizedAccessException)
			{
				return null;
			}
			foreach (string d in subDirs)
			{
				string subDir = GetEntLibInstallDirectory(d, true);
				if (subDir != null)
					return subDir;
			}

			return null;
		}

		/// <summary>
		/// The marker is src\Security.sln directly under the directory.
		/// </summary>
		bool ContainsEntLibCoreFiles(string directory)
		{
			if (directory == null)
				return false;

			string f = Path.Combine(Path.Combine(directory, "src"), "Security.sln");
			return File.Exists(f);
		}

    #endregion Private methods

    #region _event handlers
    /// <summary>
    /// Each failed check clears _searching before Close, because the Closing handler cancels while
    /// _searching is true. The search itself is left to the timer, so it runs on a later tick after
    /// the form is shown.
    /// </summary>
    private void CopyCazeProviderFiles_Load(object sender, System.EventArgs e)
		{
			Application.Idle += new EventHandler(Application_Idle);

			if (!IsThisRunningFromCorrectLocation())
			{
				ShowRtfMessageBox("QuabeTro.Constable.EnterpriseLibrary.Installers.s_InvalidInstallLocation.rtf");
				_searching = false;
				Close();
				return;
			}

			if (!IsCazeInstalled())
			{
				ShowRtfMessageBox("QuabeTro.Constable.EnterpriseLibrary.Installers.s_CazeNotInstalled.rtf");
				_searching = false;
				Close();
				return;
			}

			_initTimer.Start();
		}

		private void _viewReadMe_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Cursor.Current = Cursors.WaitCursor;
			try
			{
				try
				{
					string readMeFilePath = Path.Combine(GetInstallDirectory(), "ReadMe.html");
					ProcessStartInfo i = new ProcessStartInfo(readMeFilePath);
					i.UseShellExecute = true;
					Process.Start(i);
				}
				catch (Exception ex)
				{
					string msg = string.Format(
						                       "Cannot open the ReadMe.html file because of the following system error:{0}{0}{1}",
						                       Environment.NewLine, ex.Message);
					MessageBox.Show(this, msg, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Stops the timer first so that each Start, including one from Ctrl+F, gives a single
		/// search. Assigning the result to the text box raises TextChanged, which validates
		/// silently. That means _entLibInstallDirectoryValidated already reflects the found
		/// directory when it is checked below. If nothing is found, the text becomes empty and
		/// validation is false.
		/// </summary>
		private void _initTimer_Tick(object sender, System.EventArgs e)
		{
			try
			{
				_searching = true;
				_infoText.RtfResourceName = "QuabeTro.Constable.EnterpriseLibrary.Installers.s_Searching.rtf";
				_initTimer.Stop();
				_searchCancelled = false;
				RefreshUIState();

				string rootDir = _entLibInstallDir.Text;
				if (!Directory.Exists(rootDir))
				{
					string[] entries = GetCopyFilesTargetDirectoryEntries();
					string entLibDir = null;
					
					if (entries != null && entries.Length > 0)
					{
						// Uses the last recorded target, for example C:\EntLib\QuabeTro, and steps
						// up to C:\EntLib. An entry that no longer exists ends up as null.
						entLibDir = entries[entries.Length - 1];
						if (Directory.Exists(entLibDir))
							entLibDir = new DirectoryInfo(entLibDir).Parent.FullName;
						if (!Directory.Exists(entLibDir))
							entLibDir = null;
					}

					if (entLibDir != null)
						rootDir = entLibDir;
					else
						rootDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				}

				_entLibInstallDir.Text = GetEntLibInstallDirectory(rootDir, true);
				_searchDirectoryLabel.Text = null;
				_searching = false;
				RefreshUIState();

				if (_entLibInstallDirectoryValidated)
				{
					_infoText.RtfResourceName = null;
					_copyCazeProvider.Focus();
				}
				else
				{
					_infoText.RtfResourceName = "QuabeTro.Constable.EnterpriseLibrary.Installers.s_EntLibInstallDirNotFound.rtf";
					_browseEntLibInstallDir.Focus();
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
			finally
			{
				// Cleared again here so the form can still close if the search throws.
				_searching = false;
			}
		}

		private void _browseEntLibInstallDir_Click(object sender, System.EventArgs e)
		{
			try
			{
				FolderBrowserDialog d = new FolderBrowserDialog();
				d.Description = "Please, locate the Microsoft Enterprise Library June 2005 installation folder:";
				d.RootFolder = Environment.SpecialFolder.Desktop;
				if (Directory.Exists(_entLibInstallDir.Text))
					d.SelectedPath = _entLibInstallDir.Text;
				else
					d.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				d.ShowNewFolderButton = false;

				if (d.ShowDialog(this) != DialogResult.OK)
					return;

				// This validation may ask the user to accept a directory without the marker. On
				// acceptance the text is set while validation is frozen, because silent validation
				// would reset the flag to false for such a directory. On rejection or a missing
				// directory the flag is false and the text stays unchanged.
				_entLibInstallDirectoryValidated = ValidateEntLibInstallDirectory(d.SelectedPath, true);
				if (_entLibInstallDirectoryValidated)
				{
					_freezeValidation = true;
					_entLibInstallDir.Text = d.SelectedPath;
					_infoText.RtfResourceName = null;
					_freezeValidation = false;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
		}

		/// <summary>
		/// Clears the shared flag first; callers store the returned result back into it. A
		/// nonexistent directory gives false with no prompt and a marked one gives true. Otherwise,
		/// when showUI is set, the user gets a Yes/No prompt whose default is No.
		/// </summary>
		private bool ValidateEntLibInstallDirectory(string directory, bool showUI)
		{
			_entLibInstallDirectoryValidated = false;
                        
			if (!Directory.Exists(directory))
				return false;
					
			if (ContainsEntLibCoreFiles(directory))
				return true;

			if (showUI)
			{
				string msg = string.Format("{0}{1}{1}The directory doesn't contain the necessary Enterprise Library files. Are you sure you want to use the selected directory?",
					directory,
					Environment.NewLine);

				DialogResult r = MessageBox.Show(this, msg, ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
				return (DialogResult.Yes == r);
			}
			else
			{
				return false;
			}
		}

		private void _entLibInstallDir_TextChanged(object sender, System.EventArgs e)
		{
			if (!_freezeValidation)
				_entLibInstallDirectoryValidated = ValidateEntLibInstallDirectory(_entLibInstallDir.Text, false);
		}

		/// <summary>
		/// CopyFiles runs synchronously on the UI thread. On success the target is recorded, shown
		/// in a message with [target] replaced, and opened through the shell, and then the form
		/// closes. On failure the message shows the target and the form stays open. Exceptions,
		/// such as an unreadable source directory, are traced and shown in a warning box.
		/// </summary>
		private void _copyCazeProvider_Click(object sender, System.EventArgs e)
		{
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				bool allFilesCopied = CopyFiles();
				Cursor.Current = Cursors.Default;

				string targetDir = GetTargetDirectory();
				if (allFilesCopied)
				{
					// Replaces the stored value with this single directory.
					AddCopyFilesTargetDirectoryEntry(targetDir);
					
					using (RtfMessageBox d = new RtfMessageBox("QuabeTro.Constable.EnterpriseLibrary.Installers.s_CopyFilesSuccessful.rtf"))
					{
						d.Message.ReplaceText("[target]", targetDir);
						d.ShowDialog(this);
					}

					Refresh();
					Cursor.Current = Cursors.WaitCursor;
					ProcessStartInfo i = new ProcessStartInfo(targetDir);
					i.UseShellExecute = true;
					Process.Start(i);
					Close();
				}
				else
				{
					using (RtfMessageBox d = new RtfMessageBox("QuabeTro.Constable.EnterpriseLibrary.Installers.s_CannotCopyFiles.rtf"))
					{
						d.Message.ReplaceText("[target]", targetDir);
						d.ShowDialog(this);
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				MessageBox.Show(this, ex.Message, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Uses a writable key under HKLM; if the write fails, the error is only traced.
		/// </summary>
		private void AddCopyFilesTargetDirectoryEntry(string directory)
		{
			try
			{
				using (RegistryKey k = GetCopyFilesTargetDirectoryRegistryKey())
				{
					if (k == null)
						return;

					k.SetValue(CopyFilesTargetDirectoryRegistryValueName, directory);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
		}

		/// <summary>
		/// Splits on the first character of Environment.NewLine, so one stored directory yields one
		/// entry. A missing key or value, or any error including a non-string value failing the
		/// cast, gives an empty array.
		/// </summary>
		private string[] GetCopyFilesTargetDirectoryEntries()
		{
			string[] entries = new string[0];
	
			try
			{
				using (RegistryKey k = GetCopyFilesTargetDirectoryRegistryKey())
				{
					if (k == null)
						return entries;

					string s = (string) k.GetValue(CopyFilesTargetDirectoryRegistryValueName);
					if (s == null)
						return entries;

					return s.Split(Environment.NewLine[0]);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				return entries;
			}
		}

		/// <summary>
		/// CreateSubKey opens the key, creating it if needed, for writing.
		/// </summary>
		RegistryKey GetCopyFilesTargetDirectoryRegistryKey()
		{
			return Registry.LocalMachine.CreateSubKey("Software\\QuabeTro\\Constable\\EntLib");
		}

		/// <summary>
		/// _copying disables the controls and blocks closing during the copy, and the finally block
		/// restores both even on an exception. Each file becomes a source/target pair at the same
		/// index. FOF_MULTIDESTFILES tells the shell to pair the lists by index, and
		/// FOF_NOCONFIRMMKDIR creates missing target folders without asking. DoOperation's result
		/// decides the success path in the caller.
		/// </summary>
		private bool CopyFiles()
		{
			try
			{
				_copying = true;
				RefreshUIState();
			
				// Calculate source and target directories
				string sourceBaseDirectoryAbsolutePath = GetInstallDirectory();
				string targetBaseDirectoryAbsolutePath = GetTargetDirectory();

				ArrayList sourceFiles = new ArrayList();
				ArrayList targetFiles = new ArrayList();
			
				foreach(string dir in _cazeProviderDirectories)
					AddFiles(sourceBaseDirectoryAbsolutePath, targetBaseDirectoryAbsolutePath, dir, sourceFiles, targetFiles);
				
				// Add files from root directory
				foreach(string file in _cazeProviderFiles)
				{
					sourceFiles.Add(Path.Combine(sourceBaseDirectoryAbsolutePath, file));
					targetFiles.Add(Path.Combine(targetBaseDirectoryAbsolutePath, file));
				}

				// Pairing by index depends on equal counts.
				Debug.Assert(sourceFiles.Count == targetFiles.Count);

				ShellFileOperation fileOperation = new ShellFileOperation();
				
				fileOperation.Operation = ShellFileOperation.FileOperations.FO_COPY;
				fileOperation.OperationFlags = ShellFileOperation.ShellFileOperationFlags.FOF_MULTIDESTFILES | ShellFileOperation.ShellFileOperationFlags.FOF_NOCONFIRMMKDIR;
				fileOperation.OwnerWindow = Handle;
				fileOperation.ProgressTitle = "Copying CAZE provider files...";
				fileOperation.SourceFiles = new string[sourceFiles.Count];
				sourceFiles.CopyTo(fileOperation.SourceFiles);
				fileOperation.DestFiles = new string[targetFiles.Count];
				targetFiles.CopyTo(fileOperation.DestFiles);

				return fileOperation.DoOperation();
			}
			finally
			{
				_copying = false;
				RefreshUIState();
			}
		}

		/// <summary>
		/// Appends every file under the base plus relative path, mirroring that relative path under
		/// the target. For example, PolicyEditor\Sub\a.cs under the source maps to the same
		/// relative path under target. Empty directories add nothing.
		/// </summary>
		private void AddFiles(
			string sourceBaseDirectoryAbsolutePath,
			string targetBaseDirectoryAbsolutePath,
			string currentSourceDirectoryRelativePath,
			ArrayList sourceFiles,
			ArrayList targetFiles)
		{
			DirectoryInfo sourceDirectory = new DirectoryInfo(Path.Combine(sourceBaseDirectoryAbsolutePath, currentSourceDirectoryRelativePath));
			string targetDirectory = Path.Combine(targetBaseDirectoryAbsolutePath, currentSourceDirectoryRelativePath);

			foreach (FileInfo f in sourceDirectory.GetFiles())
			{
				String targetFile = Path.Combine(targetDirectory, f.Name);
				sourceFiles.Add(f.FullName);
				targetFiles.Add(targetFile);
			}

			foreach (DirectoryInfo d in sourceDirectory.GetDirectories())
			{
				string childRelativePath = Path.Combine(currentSourceDirectoryRelativePath, d.Name);
				AddFiles(sourceBaseDirectoryAbsolutePath, targetBaseDirectoryAbsolutePath, childRelativePath, sourceFiles, targetFiles);
			}
		}

		/// <summary>
		/// KeyPreview lets the form see these keys first: Escape cancels a running search, and
		/// Ctrl+F starts a new one from the current text.
		/// </summary>
		private void CopyCazeProviderFiles_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyData == Keys.Escape)
			{
				_searchCancelled = true;
				e.Handled = true;
			}
			else
				if (e.KeyData == (Keys.Control | Keys.F))
			{
				_initTimer.Start();
				e.Handled = true;
			}
		}

		private void CopyCazeProviderFiles_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Refuses to close while a search or copy is in progress.
			e.Cancel = (_searching || _copying);
		}
		#endregion _event handlers

		#region Utility methods
		private DialogResult ShowRtfMessageBox(string resourceName)
		{
			using (RtfMessageBox d = new RtfMessageBox(resourceName))
			{
				return d.ShowDialog(this);
			}
		}

		private void Application_Idle(object sender, System.EventArgs e)
		{
			try
			{
				RefreshUIState();
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
		}

		/// <summary>
		/// Called on every idle, so flag changes show up without an explicit refresh. Copy and its
		/// label appear only when idle and the directory is validated.
		/// </summary>
		private void RefreshUIState()
		{
			bool enabled = !_searching && !_copying;

			_browseEntLibInstallDir.Enabled = enabled;
			_copyCazeProvider.Enabled = enabled;
			_copyCazeProvider.Visible = (enabled && _entLibInstallDirectoryValidated);
			_copyCazeProviderLabel.Visible = (enabled && _entLibInstallDirectoryValidated);
			_entLibInstallDir.Enabled = enabled;
		}
		#endregion Utility methods
	}
}
