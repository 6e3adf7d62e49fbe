using System;
using System.Windows.Forms;

namespace Nordelin.Controls.Utils
{
	public static class ShellUtil
	{
		/// <summary>
		/// Keeps a window out of the task switcher. Without user32 the form's own setting does it:
		/// a form kept out of the taskbar is skipped by the window manager's switcher too.
		/// </summary>
		public static void HideFromAltTab(IntPtr handle)
		{
			var form = Control.FromHandle(handle) as Form;
			if (form == null)
				return;

			form.ShowInTaskbar = false;
		}
	}
}
