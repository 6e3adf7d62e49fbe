/*
 * Runs the app as a tray icon hosted by a form that stays hidden, disabled, zero-sized and out of
 * the taskbar. `Create` must run before `Instance` is read, or `Instance` throws. On load the form
 * opens the library dialog, unless it was started in startup mode, and then checks for updates
 * silently. The icon's clicks and menu open the library, and its Exit closes the library before
 * the tray form itself.
 */
using System;
using System.Windows.Forms;
using Nordelin.Core.Engine;
using Nordelin.Controls.Utils;
using System.Reflection;
using Nordelin.Dialogs;
using Nordelin.Core.Config;
using Nordelin.Controls;

namespace Nordelin
{
	public partial class SystemTray : Form
	{
		private static readonly object _instanceLock = new object();
		private static SystemTray _instance;

		private const int DEFAULT_BALLOON_TIMEOUT = 10000;

		private VolumeLibraryDialog _volumeLibraryDialog;
		private readonly bool _isStartup;

		/// <summary>
		/// Reading `Handle` here creates the window handle that `HideFromAltTab` needs.
		/// </summary>
		private SystemTray(bool isStartup)
		{
			_isStartup = isStartup;

			InitializeComponent();

			this.Hide();
			ShellUtil.HideFromAltTab(this.Handle);

			InitializeNotifyIcon();
		}

		public static SystemTray Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_instanceLock)
					{
						if (_instance == null)
						{
							throw new HeliumException("Call Create first!");
						}
					}
				}

				return _instance;
			}
		}

		/// <summary>
		/// Replaces any earlier instance without taking the lock.
		/// </summary>
		public static void Create(bool isStartup)
		{
			_instance = new SystemTray(isStartup);
		}

		private void InitializeNotifyIcon()
		{
			// If the embedded icon resource is missing, the tray icon keeps no image.
			var iconStream = typeof(SystemTray).Assembly.GetManifestResourceStream("Nordelin.Icons.Knob Blue.ico");
			if (iconStream != null)
				_notifyIcon.Icon = new System.Drawing.Icon(iconStream);

			_notifyIcon.Text = "Nordelin";
			_notifyIcon.Visible = true;
			_notifyIcon.MouseClick += NotifyIcon_OpenLibrary;
			_notifyIcon.DoubleClick += NotifyIcon_OpenLibrary;

			// The "-" entry becomes a separator. The & marks O as the access key for Open Library.
			MenuItem[] menuItems = new MenuItem[3];
			int i = 0;
			menuItems[i++] = new MenuItem("&Open Library", NotifyIcon_OpenLibrary);
			menuItems[i++] = new MenuItem("-");
			menuItems[i] = new MenuItem("Exit", Exit);
			ContextMenu contextMenu = new ContextMenu(menuItems);
			_notifyIcon.ContextMenu = contextMenu;
		}

		private void NotifyIcon_OpenLibrary(object sender, EventArgs e)
		{
			// A right click only shows the context menu.
			var mouse = e as MouseEventArgs;
			if (mouse != null && mouse.Button == MouseButtons.Right)
				return;

			OpenLibraryDialog();
		}

		private void Exit(object sender, EventArgs e)
		{
			Exit();
		}

		/// <summary>
		/// The library dialog is closed first, but only if it still exists. The icon is hidden so
		/// it does not linger in the tray after the process ends.
		/// </summary>
		public void Exit()
		{
			if (_volumeLibraryDialog != null && !_volumeLibraryDialog.IsDisposed)
				_volumeLibraryDialog.Exit();

			_notifyIcon.Visible = false;

			// The designer disables this hidden form, and Mono ignores Close on a disabled form.
			Enabled = true;
			Close();
		}

		private void SystemTray_Load(object sender, EventArgs e)
		{
			if (!_isStartup)
			{
				OpenLibraryDialog();
			}

			AutoUpdater.Instance.SilentlyCheckForUpdates();
		}

		/// <summary>
		/// A closed library dialog is disposed, so a fresh one is built. It reloads the volume list
		/// from the settings when it loads.
		/// </summary>
		private void OpenLibraryDialog()
		{
			if (_volumeLibraryDialog == null || _volumeLibraryDialog.IsDisposed)
			{
				_volumeLibraryDialog = new VolumeLibraryDialog();
			}

			_volumeLibraryDialog.Show();
		}
	}
}
