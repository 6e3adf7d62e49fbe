using System;
using System.Windows.Forms;

namespace Nordelin.Controls.Utils
{
	public static class ThreadUtil
	{
		/// <summary>
		/// Runs the action on the control's UI thread without waiting for it. A control that is
		/// closing or has no window yet is skipped, so late runtime events do nothing.
		/// </summary>
		public static void InvokeControlAction<T>(T control, Action<T> action) where T : Control
		{
			if (control.IsDisposed || control.Disposing || !control.IsHandleCreated)
				return;

			if (!control.InvokeRequired)
			{
				action(control);
				return;
			}

			try
			{
				control.BeginInvoke(action, control);
			}
			catch (InvalidOperationException)
			{
				// The window went away between the check and the call.
			}
		}
	}
}
