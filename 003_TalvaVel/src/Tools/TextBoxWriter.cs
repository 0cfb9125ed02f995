/*
 * Sends TextWriter output into a TextBox one character at a time, keeping the box scrolled to its
 * end.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;


namespace TalvaVel.Tools
{
	internal class TextBoxWriter : TextWriter
	{
		private TextBox textbox;
		private char previousvalue = '\b';

		public override Encoding Encoding
		{
			get { return System.Text.Encoding.UTF8; }
		}

		public TextBoxWriter(TextBox textbox)
		{
			this.textbox = textbox;
		}

		public override void Write(char value)
		{
			// A second consecutive newline is dropped, so "a\n\nb" shows as "a\nb".
			if (value == '\n' && previousvalue == '\n')
			{
				return;
			}

			previousvalue = value;
			base.Write(value);
			textbox.Text += value;
			textbox.SelectionStart = textbox.Text.Length;
			textbox.ScrollToCaret();
		}
	}
}
