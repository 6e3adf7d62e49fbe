using System;
using System.Windows.Forms;
using Nordelin.Controls;
using Nordelin.Controls.Utils;

namespace Nordelin.Dialogs
{
	/// <summary>
	/// The options of the program: whether the tray library starts at login. OK writes the
	/// switch, Cancel leaves it as it was.
	/// </summary>
	public class AppOptionsDialog : MessageDialogBase
	{
		private readonly CheckBox _checkBoxAutoStart = new CheckBox { Text = "Start Nordelin when I log in" };

		public AppOptionsDialog() : base("Nordelin Options")
		{
			_checkBoxAutoStart.Checked = AutoStartUtil.IsAutoStartEnabled();
			AddControl(_checkBoxAutoStart, 24);
			var ok = CreateButton("OK", DialogResult.OK);
			ok.Click += buttonOk_Click;
			AddButtons(ok, CreateButton("Cancel", DialogResult.Cancel));
		}

		/// <summary>
		/// The entry is only touched when the switch differs from it.
		/// </summary>
		private void buttonOk_Click(object sender, EventArgs e)
		{
			if (_checkBoxAutoStart.Checked == AutoStartUtil.IsAutoStartEnabled())
				return;

			if (_checkBoxAutoStart.Checked)
				AutoStartUtil.SetAutoStart();
			else
				AutoStartUtil.UnSetAutoStart();
		}
	}
}
