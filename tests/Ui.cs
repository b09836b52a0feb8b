using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuabeTro.Constable.EnterpriseLibrary.Installers.Tests
{
	/// <summary>Drives modal forms from a timer, as a user would, while a test shows them.</summary>
	internal static class Ui
	{
		public delegate bool Step(Form top);

		/// <summary>Runs show; meanwhile, every 50 ms, the topmost open form is handed to the next step
		/// until it returns true; after the last step, the topmost form is closed until show returns. Forms still open after 30 s fail the test.</summary>
		/// <returns>How many steps were done.</returns>
		public static int Run(ThreadStart show, params Step[] steps)
		{
			// These tests share the registry and Application.OpenForms, which is why the assembly
			// turns off parallel runs.
			int done = 0;
			DateTime deadline = DateTime.Now.AddSeconds(30);
			// A Forms timer ticks on the UI thread inside the modal loop of show, so steps run
			// where the forms live.
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				// Until a form opens, nothing is done, not even the deadline check.
				if (Application.OpenForms.Count == 0)
					return;
				// The last open form is taken as the topmost one.
				Form top = Application.OpenForms[Application.OpenForms.Count - 1];
				if (DateTime.Now > deadline)
					throw new TimeoutException("Still open: " + top.Text);
				if (done < steps.Length)
				{
					if (steps[done](top))
						done++;
				}
				else
					top.Close();
			};
			timer.Start();
			try
			{
				show();
			}
			finally
			{
				// Disposing stops the ticks so that this timer cannot drive forms of a later run.
				timer.Dispose();
			}
			return done;
		}

		public static Control Find(Control parent, string name)
		{
			// A name that matches no control throws instead of giving null.
			return parent.Controls.Find(name, true)[0];
		}

		/// <summary>The text of a message box, which Mono keeps in a private field.</summary>
		public static string Text(Form box)
		{
			// Depends on Mono's MessageBoxForm having this field.
			return (string) box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
		}

		/// <summary>Calls a protected event raiser, such as OnKeyDown, as the control's own input would.</summary>
		public static void Raise(Control control, string method, EventArgs e)
		{
			control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
		}
	}
}
