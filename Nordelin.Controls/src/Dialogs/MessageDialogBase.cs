using System;
using System.Drawing;
using System.Windows.Forms;

namespace Nordelin.Controls
{
	/// <summary>
	/// A fixed dialog that stacks lines of text and puts its buttons in a row at the bottom right.
	/// The first button accepts, the last one cancels.
	/// </summary>
	public class MessageDialogBase : Form
	{
		private const int WIDTH = 360;
		private int _top = 16;

		protected MessageDialogBase(string caption)
		{
			Text = caption;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(WIDTH, 60);
		}

		protected void AddText(string text, bool bold)
		{
			var label = new Label { Text = text };
			if (bold)
				label.Font = new Font(Font, FontStyle.Bold);
			AddControl(label, label.GetPreferredSize(new Size(WIDTH - 32, 0)).Height);
		}

		/// <summary>
		/// Places the control below the previous one, as wide as the dialog allows.
		/// </summary>
		protected void AddControl(Control control, int height)
		{
			control.Location = new Point(16, _top);
			if (!control.AutoSize)
				control.Size = new Size(WIDTH - 32, height);
			Controls.Add(control);
			_top += height + 10;
		}

		protected void AddButtons(params Button[] buttons)
		{
			int left = WIDTH - 6 - buttons.Length * 85;
			foreach (var button in buttons)
			{
				button.Location = new Point(left, _top + 6);
				Controls.Add(button);
				left += 85;
			}
			AcceptButton = buttons[0];
			CancelButton = buttons[buttons.Length - 1];
			ClientSize = new Size(WIDTH, _top + 42);
		}

		protected static Button CreateButton(string text, DialogResult result)
		{
			return new Button { Text = text, DialogResult = result, Size = new Size(75, 23) };
		}
	}
}
