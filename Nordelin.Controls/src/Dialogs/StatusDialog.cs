using System;
using System.Windows.Forms;

namespace Nordelin.Controls
{
	/// <summary>
	/// Tells the user how an action ended. Show may be called from any thread; the dialog opens
	/// modally on the owner's UI thread.
	/// </summary>
	public class StatusDialog : MessageDialogBase
	{
		private StatusDialog(string caption, string message) : base(caption)
		{
			AddText(message, false);
			AddButtons(CreateButton("OK", DialogResult.OK));
		}

		public static void Show(Form owner, string caption, string message)
		{
			if (owner != null && owner.InvokeRequired)
			{
				owner.Invoke(new Action(() => Show(owner, caption, message)));
				return;
			}

			using (var dialog = new StatusDialog(caption, message))
			{
				dialog.ShowDialog(owner);
			}
		}
	}
}
