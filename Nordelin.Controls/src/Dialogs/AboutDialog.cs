using System;
using System.Reflection;
using System.Windows.Forms;

namespace Nordelin.Controls
{
	/// <summary>
	/// Names the product and the version of the running program.
	/// </summary>
	public class AboutDialog : MessageDialogBase
	{
		public AboutDialog(string productName) : base("About " + productName)
		{
			AddText(productName, true);
			AddText("Version " + (Assembly.GetEntryAssembly() ?? typeof(AboutDialog).Assembly).GetName().Version, false);
			AddButtons(CreateButton("OK", DialogResult.OK));
		}
	}
}
