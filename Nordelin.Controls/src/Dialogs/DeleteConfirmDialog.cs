using System;
using System.Windows.Forms;

namespace Nordelin.Controls
{
	/// <summary>
	/// Asks before something is deleted: Delete answers OK, Cancel (or closing) answers Cancel.
	/// </summary>
	public class DeleteConfirmDialog : MessageDialogBase
	{
		public DeleteConfirmDialog(string question, string note) : base("Confirm delete")
		{
			AddText(question, true);
			AddText(note, false);
			AddButtons(CreateButton("Delete", DialogResult.OK), CreateButton("Cancel", DialogResult.Cancel));
		}
	}
}
