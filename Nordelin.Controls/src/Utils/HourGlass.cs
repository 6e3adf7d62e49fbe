using System;
using System.Windows.Forms;

namespace Nordelin.Controls.Utils
{
	/// <summary>
	/// Shows the wait cursor until disposed, then restores the cursor that was showing before.
	/// </summary>
	public class HourGlass : IDisposable
	{
		private readonly Cursor _previous;

		public HourGlass()
		{
			_previous = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;
		}

		public void Dispose()
		{
			Cursor.Current = _previous;
		}
	}
}
