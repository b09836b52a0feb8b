/*
 * Runs as an install-time hook for the setup framework. Install shows the CopyCazeProviderFiles
 * dialog when the saved state carries an invoker entry, and otherwise starts a shell executable
 * found beside this assembly. Failures are traced and shown to the user but not rethrown.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace QuabeTro.Constable.EnterpriseLibrary.Installers
{
    [RunInstaller(true)]
    public class CazeInstaller : Installer
    {
        /// <summary>
        /// Only its presence matters: any non-null value stored under this key in stateSaver
        /// selects the dialog.
        /// </summary>
        public const string InvokerKey = "$Invoker";
        private Container components = null;
        public CazeInstaller()
        {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing)
        {
            // Clean up any resources being used.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new Container();
        }
        public override void Install(IDictionary stateSaver)
        {
            try
            {
                // A null stateSaver or an absent key falls through to launching the shell
                // executable.
                if (stateSaver != null && stateSaver[InvokerKey] != null)
                {
                    CopyCazeProviderFiles copyFilesDialog = new CopyCazeProviderFiles();
                    copyFilesDialog.ShowDialog();
                }
                else
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(GetThisDirectory(), "QuabeTro.Constable.EnterpriseLibrary.Installers.Shell.exe"));
                    // The process is not awaited, so Install returns while the shell may still be
                    // running.
                    Process.Start(startInfo);
                }
            }
            catch (Exception ex)
            {
                // Because the exception is swallowed here, the installer does not see the failure
                // and no rollback follows.
                Trace.WriteLine(ex.ToString());
                MessageBox.Show(ex.Message);
            }
        }
        private string GetThisDirectory()
        {
            // This is the folder holding this installer assembly, which is where the shell
            // executable is expected.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
