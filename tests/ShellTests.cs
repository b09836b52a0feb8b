/*
 * Starts the Shell executable in two ways and checks the first form it shows. Shell.Main runs the
 * executable in an application domain of its own, records the first form through Ui.Run, and
 * captures Trace output. The setup test instead runs CazeInstaller.Install, which starts the Shell
 * as a separate process, and then looks for its window on the display and closes it. The
 * constructor registers the CAZE install folder so that the Shell's start checks find it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace QuabeTro.Constable.EnterpriseLibrary.Installers.Tests
{
	/// <summary>The standalone start and the setup custom action.</summary>
	public class ShellTests
	{
		private const string ProductName = "CAZE Authorization Provider for Microsoft Enterprise Library";
		private static readonly string ShellExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuabeTro.Constable.EnterpriseLibrary.Installers.Shell.exe");

		/// <summary>Runs the Shell exe in an application domain of its own, which makes it the entry assembly,
		/// as <c>mono QuabeTro.Constable.EnterpriseLibrary.Installers.Shell.exe</c> does.</summary>
		public class Shell : MarshalByRefObject
		{
			/// <summary>
			/// The first form that the Shell showed, written as "TypeName: Title".
			/// </summary>
			public string FirstForm;
			public string Trace;

			public int Main(string[] args)
			{
				StringWriter trace = new StringWriter();
				// A listener added here hears only the Shell's domain, so Trace holds that run's
				// messages alone.
				System.Diagnostics.Trace.Listeners.Add(new TextWriterTraceListener(trace));
				int exitCode = -1;
				// The single step records the first form and succeeds; after that, Ui.Run closes
				// every form still on top, which lets ExecuteAssembly return the exit code.
				Ui.Run(
					delegate { exitCode = AppDomain.CurrentDomain.ExecuteAssembly(ShellExe, args); },
					delegate (Form top) { FirstForm = top.GetType().Name + ": " + top.Text; return true; });
				Trace = trace.ToString();
				return exitCode;
			}
		}

		public ShellTests()
		{
			CopyCazeProviderFilesTests.RegisterCaze(CopyCazeProviderFilesTests.CazeStandIn);
		}

		private static Shell NewShell()
		{
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			// ApplicationBase is bin so that the test assembly and the Shell executable both
			// resolve; because Shell is a MarshalByRefObject, the object returned is a proxy whose
			// calls run in the new domain.
			AppDomain domain = AppDomain.CreateDomain("Shell", null, setup);
			return (Shell) domain.CreateInstanceAndUnwrap(typeof(Shell).Assembly.FullName, typeof(Shell).FullName);
		}

		[Fact]
		public void StartOpensTheCopyFilesDialog()
		{
			Shell shell = NewShell();
			Assert.Equal(0, shell.Main(new string[0]));
			Assert.Equal("CopyCazeProviderFiles: CAZE Authorization Provider CopyFiles Tool", shell.FirstForm);
		}

		[Theory]
		[InlineData("No.Such.Installer, QuabeTro.Constable.EnterpriseLibrary.Installers", "No.Such.Installer")]
		[InlineData("System.String", "Cannot create an instance of the installer type 'System.String'.")]
		[InlineData("System.Collections.Hashtable", "The installer type 'System.Collections.Hashtable' is not compatible with")]
		public void StartWithAnUnusableInstallerTypeShowsTheErrorAndExits1(string installerType, string reason)
		{
			Shell shell = NewShell();
			Assert.Equal(1, shell.Main(new string[] { installerType }));
			Assert.Equal("MessageBoxForm: " + ProductName, shell.FirstForm);
			Assert.Contains(reason, shell.Trace);
		}

		[Fact]
		public void SetupCustomActionStartsTheShellThatOpensTheDialog()
		{
			// Run under Ui so that any form Install shows is closed; timeout limits the window
			// search to 60 s, and exit code 0 means a visible window with exactly the dialog's
			// title was found and closed.
			Ui.Run(delegate { new CazeInstaller().Install(new Hashtable()); });
			ProcessStartInfo findAndClose = new ProcessStartInfo("timeout",
				"60 xdotool search --sync --onlyvisible --name \"^CAZE Authorization Provider CopyFiles Tool$\" windowkill");
			findAndClose.UseShellExecute = false;
			using (Process p = Process.Start(findAndClose))
			{
				p.WaitForExit();
				Assert.Equal(0, p.ExitCode);
			}
		}
	}
}
