using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Configuration.Install;
using System.Collections;

internal class PrivateAssemblyInfo
{
	public const string Configuration = "DEBUG";
	public const string Description = "CAZE Authorization Provider for Microsoft Enterprise Library Setup Services " 
		+ "Shell" 
#if DEBUG
		+ " [DEBUG]"
#endif
		;

	private PrivateAssemblyInfo() { }
}

namespace QuabeTro.Constable.EnterpriseLibrary.Installers.Shell
{
	/// <summary>This class acts as the entry point to the standalone CAZE Authorization Provider installer.</summary>
	class EntryPoint
	{
		/// <summary>Default entry point to the standalone CAZE Authorization Provider installer.</summary>
		/// <param name="args">A <see cref="string"/> array that contains any command line 
		/// arguments.</param>
		/// <returns>An <see cref="T:System.Int32">integer value</see> that is 0 
		/// if the method is executed successfully, or non-zero if an exception is 
		/// encountered.</returns>
		[STAThread]
		static int Main(string[] args)
		{
			try
			{
				// Load the installer.
				string invokerType = "QuabeTro.Constable.EnterpriseLibrary.Installers.CazeInstaller, " + 
					"QuabeTro.Constable.EnterpriseLibrary.Installers";
				if (args.Length > 0)
				{
					invokerType = args[0];
				}

				Type installerType = Type.GetType(invokerType, true, true);

				Debug.Assert(installerType != null);

				ConstructorInfo ci = installerType.GetConstructor(Type.EmptyTypes);
				if (ci == null)
				{
					throw new InvalidOperationException(string.Format("Cannot create an instance of the installer type '{0}'.", invokerType));
				}

				// Create an instance of the specified installer type.
				Installer installer = ci.Invoke(null) as Installer;
				if (installer == null)
				{
					throw new InvalidOperationException(string.Format
						("The installer type '{0}' is not compatible with '{1}'."
						, invokerType, typeof(Installer).AssemblyQualifiedName));
				}
				
				// Start the installer.
				Hashtable state = new Hashtable(1);
				state.Add(CazeInstaller.InvokerKey, typeof(EntryPoint).AssemblyQualifiedName);
				installer.Install(state);

				return 0;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				MessageBox.Show("The following error occurred while activating the CAZE Provider setup routine:" + 
					Environment.NewLine + Environment.NewLine + 	ex.Message
					, ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			}
		}

		#region Private Helper Methods

		private static string ProductName
		{
			get
			{
				AssemblyProductAttribute pa = GetCustomAttribute(typeof(AssemblyProductAttribute)) as AssemblyProductAttribute;

				Debug.Assert(pa != null);

				return pa.Product;
			}
		}

		private static string Copyright
		{
			get
			{
				AssemblyCopyrightAttribute ca = GetCustomAttribute(typeof(AssemblyCopyrightAttribute)) 
					as AssemblyCopyrightAttribute;

				Debug.Assert(ca != null);

				return ca.Copyright;
			}
		}
		private static Attribute GetCustomAttribute(Type attrType)
		{
			Debug.Assert(attrType != null);

			object[] attr = Assembly.GetEntryAssembly().GetCustomAttributes(attrType, false);
			if ((attr != null) && (attr.Length > 0))
			{
				return attr[0] as Attribute;
			}
			else
			{
				return null;
			}
		}

		#endregion

		private EntryPoint() { }
	}
}
