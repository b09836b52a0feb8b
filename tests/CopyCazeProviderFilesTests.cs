/*
 * Drives the CopyCazeProviderFiles dialog as a user would: each test prepares registry values and
 * scratch folders, shows the dialog modally through Ui.Run, and hands each topmost form to a
 * sequence of steps that check it and act on it. The count that Show returns is asserted against
 * the number of steps, which proves every step ran. The registry is a file store beside the bin
 * folder, chosen once in the static constructor. Each test instance registers the CAZE install
 * folder and clears the recorded copy target, so no test sees a target left by another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using QuabeTro.Windows.Forms;
using Xunit;

namespace QuabeTro.Constable.EnterpriseLibrary.Installers.Tests
{
	/// <summary>The CopyFiles dialog, run from the distribution that the build lays out around the tests' bin folder.</summary>
	public class CopyCazeProviderFilesTests
	{
		private const string Resources = "QuabeTro.Constable.EnterpriseLibrary.Installers.";
		private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// A fresh folder name for each test instance, since xUnit builds one instance per test, so
		/// folders made by one test never collide with another's.
		/// </summary>
		private readonly string _scratch = Path.GetFullPath(Path.Combine(Bin, "../scratch/" + Guid.NewGuid().ToString("N")));
		internal static readonly string CazeStandIn = Path.GetFullPath(Path.Combine(Bin, "../../../stubs/Caze"));
		private CopyCazeProviderFiles _dialog;

		static CopyCazeProviderFilesTests()
		{
			// Set before any test touches Registry, so that both these tests and the dialog they
			// show read and write the registry kept beside bin.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Bin, "../registry"));
		}

		public CopyCazeProviderFilesTests()
		{
			// What a CAZE setup records; no copy target yet.
			RegisterCaze(CazeStandIn);
			// CreateSubKey opens the key or creates it; passing false lets DeleteValue do nothing
			// when no target was recorded.
			Registry.LocalMachine.CreateSubKey(@"Software\QuabeTro\Constable\EntLib").DeleteValue("EntLibTargetDirs", false);
		}

		internal static void RegisterCaze(string installDir)
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\QuabeTro\Constable");
			key.SetValue("InstallDir", installDir);
			// Mono writes its store a few seconds later; the Shell that the setup action starts reads it at once.
			key.Flush();
		}

		/// <summary>Records a copy target, as an earlier copy did.</summary>
		private static void RecordTarget(string target)
		{
			// The folder must exist, as it would after an earlier copy, because the dialog starts
			// its search from it.
			Directory.CreateDirectory(target);
			Registry.LocalMachine.CreateSubKey(@"Software\QuabeTro\Constable\EntLib").SetValue("EntLibTargetDirs", target);
		}

		/// <summary>A scratch Enterprise Library folder, a copy of the stand-in in stubs/, at the given path below the scratch folder.</summary>
		private string EntLib(string path)
		{
			string dir = Path.Combine(_scratch, path);
			// The file src/Security.sln is what makes a folder count as an Enterprise Library
			// install; BrowseAsksBeforeTakingAFolderWithoutSecuritySln shows that a folder without
			// it leads to a question.
			Directory.CreateDirectory(Path.Combine(dir, "src"));
			File.Copy(Path.Combine(Bin, "../../../stubs/EntLib/src/Security.sln"), Path.Combine(dir, "src/Security.sln"));
			return dir;
		}

		private int Show(params Ui.Step[] steps)
		{
			// A new dialog for each Show, so that Control, Click and InfoText act on the dialog
			// being driven.
			_dialog = new CopyCazeProviderFiles();
			return Ui.Run(delegate { _dialog.ShowDialog(); }, steps);
		}

		private Control Control(string name)
		{
			return Ui.Find(_dialog, name);
		}

		/// <summary>Clicks a button once the current timer tick is over, so that a dialog that it opens can be driven.</summary>
		private void Click(string button)
		{
			// Had the click run inside the step, the step would not return until the opened dialog
			// closed, so done would not advance and the next step could never answer that dialog.
			_dialog.BeginInvoke(new MethodInvoker(((Button) Control(button)).PerformClick));
		}

		private string InfoText
		{
			// Reads the resource name, not the text, so tests compare full names such as Resources
			// + "s_Searching.rtf"; the value is null once the label is cleared.
			get { return ((RichTextLabel) Control("_infoText")).RtfResourceName; }
		}

		/// <summary>A step that waits for the dialog, its search done, then does what is given.</summary>
		private Ui.Step Idle(MethodInvoker action)
		{
			return delegate (Form top)
			{
				// Returning false while another form is on top or the search is still running
				// makes the Ui timer try again 50 ms later.
				if (top != _dialog || InfoText == Resources + "s_Searching.rtf")
					return false;
				action();
				return true;
			};
		}

		/// <summary>A step that checks a message box (any, where boxType is null), then answers it.</summary>
		private static Ui.Step Answer(Type boxType, DialogResult result, Action<Form> check)
		{
			return delegate (Form top)
			{
				// With no type given, only Mono's own message box form, named MessageBoxForm,
				// matches; setting DialogResult on a modal form closes it.
				if (boxType != null && !boxType.IsInstanceOfType(top) || boxType == null && top.GetType().Name != "MessageBoxForm")
					return false;
				check(top);
				top.DialogResult = result;
				return true;
			};
		}

		[Theory]
		[InlineData("MASTER-CAZE-EntLib.suo", "s_InvalidInstallLocation.rtf")]
		[InlineData(null, "s_CazeNotInstalled.rtf")]
		public void StartChecksShowWhatIsMissingThenClose(string distributionFile, string message)
		{
			// One case deletes a distribution file next to bin, the other registers CAZE at a
			// folder that does not exist; either way exactly one RtfMessageBox must appear and the
			// dialog must end up closed or hidden.
			string missing = distributionFile == null ? null : Path.Combine(Bin, "../" + distributionFile);
			if (missing != null)
				File.Delete(missing);
			else
				RegisterCaze(Path.Combine(_scratch, "NoCaze"));
			try
			{
				string shown = null;
				Assert.Equal(1, Show(delegate (Form top)
				{
					RtfMessageBox box = top as RtfMessageBox;
					if (box == null)
						return false;
					shown = box.Message.RtfResourceName;
					box.DialogResult = DialogResult.OK;
					return true;
				}));
				Assert.Equal(Resources + message, shown);
				Assert.True(_dialog.IsDisposed || !_dialog.Visible);
			}
			finally
			{
				// Puts the deleted file back from stubs/CazeProvider so that later tests find the
				// distribution whole.
				if (missing != null)
					File.Copy(Path.Combine(Bin, "../../../stubs/CazeProvider/" + distributionFile), missing);
			}
		}

		[Fact]
		public void SearchNotFoundThenCtrlFFindsEntLibBelowTheTypedFolder()
		{
			// The three steps are: the search finds nothing without a recorded target, so the
			// scratch folder is typed and Ctrl+F is pressed; wait until the search starts; then
			// check the found folder and the cleared info text.
			string entLib = EntLib("Program Files/Microsoft Enterprise Library June 2005");
			Assert.Equal(3, Show(
				Idle(delegate
				{
					Assert.Equal("", Control("_entLibInstallDir").Text);
					Assert.Equal(Resources + "s_EntLibInstallDirNotFound.rtf", InfoText);
					Assert.True(Control("_browseEntLibInstallDir").Focused);
					Control("_entLibInstallDir").Text = _scratch;
					Ui.Raise(_dialog, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.F));
				}),
				delegate { return InfoText == Resources + "s_Searching.rtf"; },
				Idle(delegate
				{
					Assert.Equal(entLib, Control("_entLibInstallDir").Text);
					Assert.Null(InfoText);
				})));
		}

		[Fact]
		public void SearchStartsFromTheRecordedCopyTarget()
		{
			string entLib = EntLib("EntLib");
			// The recorded target lies one level below entLib, and the search is expected to
			// report entLib itself.
			RecordTarget(Path.Combine(entLib, "QuabeTro"));
			Assert.Equal(1, Show(Idle(delegate { Assert.Equal(entLib, Control("_entLibInstallDir").Text); })));
		}

		[Fact]
		public void SearchGoesOnPastAFolderThatCannotBeRead()
		{
			string locked = Path.Combine(_scratch, "Locked");
			RecordTarget(locked);
			// chmod 000 makes the recorded folder unreadable; the search must still end and report
			// not found, and the finally makes the folder readable again.
			Process.Start("chmod", "000 \"" + locked + "\"").WaitForExit();
			try
			{
				Assert.Equal(1, Show(Idle(delegate { Assert.Equal(Resources + "s_EntLibInstallDirNotFound.rtf", InfoText); })));
			}
			finally
			{
				Process.Start("chmod", "755 \"" + locked + "\"").WaitForExit();
			}
		}

		[Fact]
		public void EscCancelsTheSearchAndTheDialogDoesNotCloseWhileSearching()
		{
			string deep = _scratch;
			// Nesting the EntLib folder 300 levels deep keeps the search busy long enough for the
			// step to catch it while the label reads "Searching ".
			for (int i = 0; i < 300; i++)
				deep = Path.Combine(deep, "d");
			EntLib(deep);
			RecordTarget(Path.Combine(_scratch, "QuabeTro"));
			Assert.Equal(2, Show(
				delegate (Form top)
				{
					string label = Control("_searchDirectoryLabel").Text;
					if (label == null || !label.StartsWith("Searching "))
						return false;
					// Close during a search must leave the dialog visible; Esc then cancels the
					// search, and the folder box stays empty.
					_dialog.Close();
					Assert.True(_dialog.Visible);
					Ui.Raise(_dialog, "OnKeyDown", new KeyEventArgs(Keys.Escape));
					return true;
				},
				Idle(delegate { Assert.Equal("", Control("_entLibInstallDir").Text); })));
		}

		[Theory]
		[InlineData(DialogResult.Yes, true)]
		[InlineData(DialogResult.No, false)]
		public void BrowseAsksBeforeTakingAFolderWithoutSecuritySln(DialogResult answer, bool taken)
		{
			// The Plain folder has no src/Security.sln, so after Browse returns it the dialog asks
			// first; Yes takes the folder and shows the copy button, while No leaves the button
			// hidden.
			string plain = Directory.CreateDirectory(Path.Combine(_scratch, "Plain")).FullName;
			Assert.Equal(4, Show(
				Idle(delegate
				{
					Control("_entLibInstallDir").Text = plain;
					Click("_browseEntLibInstallDir");
				}),
				delegate (Form top)
				{
					if (top.Text != "Browse For Folder")
						return false;
					Assert.False(Control("_copyCazeProvider").Visible);
					top.DialogResult = DialogResult.OK;
					return true;
				},
				Answer(null, answer, delegate (Form box) { }),
				Idle(delegate { Assert.Equal(taken, Control("_copyCazeProvider").Visible); })));
		}

		[Theory]
		[InlineData(false, "s_CopyFilesSuccessful.rtf")]
		[InlineData(true, "s_CannotCopyFiles.rtf")]
		public void CopyShowsWhetherTheProviderFilesWereCopiedToTheTarget(bool targetIsAFile, string message)
		{
			string target = Path.Combine(EntLib("EntLib"), "QuabeTro");
			// A file placed at the target's path keeps the copy from making that folder, which
			// must lead to s_CannotCopyFiles.
			if (targetIsAFile)
				File.WriteAllText(target, "");
			Assert.Equal(3, Show(
				Idle(delegate { Control("_entLibInstallDir").Text = Path.GetDirectoryName(target); }),
				Idle(delegate { Click("_copyCazeProvider"); }),
				Answer(typeof(RtfMessageBox), DialogResult.OK, delegate (Form box)
				{
					RichTextLabel text = ((RtfMessageBox) box).Message;
					Assert.Equal(Resources + message, text.RtfResourceName);
					// Whether the copy worked or failed, the message must name the target path.
					Assert.Contains(target, text.Text);
				})));
			if (targetIsAFile)
				return;
			foreach (string file in new string[] {
				"QuabeTro.Constable.EnterpriseLibrary/StandIn.txt",
				"QuabeTro.Constable.EnterpriseLibrary.Design/StandIn.txt",
				"QuabeTro.Constable.EnterpriseLibrary.QuickStartCS/Properties/StandIn.txt",
				"QuabeTro.Constable.PolicyEditor/StandIn.txt",
				"MASTER-CAZE-EntLib.sln",
				"MASTER-CAZE-EntLib.suo" })
				Assert.True(File.Exists(Path.Combine(target, file)), file);
			// A successful copy records its target, which is where
			// SearchStartsFromTheRecordedCopyTarget begins its search.
			Assert.Equal(target, Registry.LocalMachine.OpenSubKey(@"Software\QuabeTro\Constable\EntLib").GetValue("EntLibTargetDirs"));
		}

		[Fact]
		public void ReadMeThatCannotBeOpenedSaysWhy()
		{
			Assert.Equal(2, Show(
				Idle(delegate
				{
					LinkLabel readMe = (LinkLabel) Control("_viewReadMe");
					// Raised through BeginInvoke for the same reason as Click: the link handler
					// opens a message box that the next step must answer.
					_dialog.BeginInvoke(new MethodInvoker(delegate { Ui.Raise(readMe, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(readMe.Links[0])); }));
				}),
				Answer(null, DialogResult.OK, delegate (Form box)
				{
					Assert.Equal("CAZE Authorization Provider for Microsoft Enterprise Library", box.Text);
					Assert.StartsWith("Cannot open the ReadMe.html file because of the following system error:", Ui.Text(box));
				})));
		}
	}
}
