/*
 * Builds a fixed-size modal dialog that shows one RTF manifest resource in a borderless, read-only
 * label above an OK button, centred on its parent and titled with the product name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuabeTro.Windows.Forms
{
	/// <summary>A modal message box that shows an RTF manifest resource and an OK button.</summary>
	public class RtfMessageBox : Form
	{
		/// <summary>
		/// Public so that code holding the box can read which resource it shows or replace
		/// placeholders in it; the tests read RtfResourceName from here.
		/// </summary>
		public readonly RichTextLabel Message = new RichTextLabel();
		private readonly Button _ok = new Button();

		public RtfMessageBox(string rtfResourceName)
		{
			Message.BackColor = SystemColors.Window;
			Message.BorderStyle = BorderStyle.None;
			Message.Location = new Point(16, 16);
			Message.Size = new Size(448, 120);
			Message.TabStop = false;
			Message.RtfResourceName = rtfResourceName;

			// With AcceptButton set to this button, a click or Enter ends ShowDialog with
			// DialogResult.OK.
			_ok.DialogResult = DialogResult.OK;
			_ok.FlatStyle = FlatStyle.Flat;
			_ok.Location = new Point(384, 144);
			_ok.Size = new Size(80, 25);
			_ok.Text = "OK";

			AcceptButton = _ok;
			BackColor = SystemColors.Window;
			ClientSize = new Size(480, 184);
			Controls.Add(Message);
			Controls.Add(_ok);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = ProductName;
		}
	}
}
