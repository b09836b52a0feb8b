using System;
using System.IO;
using System.Windows.Forms;

namespace QuabeTro.Windows.Forms
{
	/// <summary>A read-only rich text label that shows an RTF manifest resource of this assembly.</summary>
	public class RichTextLabel : RichTextBox
	{
		private string _rtfResourceName;

		public RichTextLabel()
		{
			ReadOnly = true;
			ScrollBars = RichTextBoxScrollBars.None;
		}

		/// <summary>The name of the RTF manifest resource shown; null clears the text.</summary>
		public string RtfResourceName
		{
			get { return _rtfResourceName; }
			set
			{
				_rtfResourceName = value;
				if (value == null)
				{
					Clear();
					return;
				}

				// The name must be the full manifest name, including the namespace prefix. An
				// unknown name yields a null stream, which makes StreamReader throw.
				using (StreamReader reader = new StreamReader(typeof(RichTextLabel).Assembly.GetManifestResourceStream(value)))
				{
					Rtf = reader.ReadToEnd();
				}
			}
		}

		/// <summary>Replaces the first occurrence of a placeholder, such as [target], in the text shown.</summary>
		public void ReplaceText(string oldText, string newText)
		{
			int index = Find(oldText);
			// If the placeholder is absent, the text is left unchanged.
			if (index < 0)
				return;

			Select(index, oldText.Length);
			SelectedText = newText;
		}
	}
}
