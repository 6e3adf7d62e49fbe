/*
 * Lists the volumes saved in the app settings as list view items and lets the user create, open,
 * rename and remove them. `_volumeConfigList` is loaded from the settings when the form loads, and
 * each item's Tag holds the same `VolumeConfig` object, so the list and the view stay in step.
 * Creating and deleting write the whole list back through `SaveVolumeConfigs`, while a rename
 * saves only that volume's own config. Opening a volume starts another process of this executable,
 * with the volume root folder as its argument.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using Nordelin.Core.Config;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Runtime;
using Nordelin.Controls.Utils;
using Nordelin.Controls;
using Nordelin.Core.Adapters;
using Nordelin.Core.Adapters.LocalStorage;

namespace Nordelin.Dialogs
{
	public partial class VolumeLibraryDialog : Form
	{
		/// <summary>
		/// Guards the creation of the shared instance in `Instance`.
		/// </summary>
		private static readonly object _instanceLock = new object();
		private static VolumeLibraryDialog _instance;

		/// <summary>
		/// Holds the same `VolumeConfig` objects stored in the list view item Tags, so `Remove` on
		/// delete finds them by reference.
		/// </summary>
		private List<VolumeConfig> _volumeConfigList = new List<VolumeConfig>();

		public VolumeLibraryDialog()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Returns the shared dialog, and builds a new one when none exists yet or the last one was
		/// disposed by closing. The second check inside the lock stops two threads from both
		/// creating one.
		/// </summary>
		public static VolumeLibraryDialog Instance
		{
			get
			{
				if (_instance == null || _instance.IsDisposed)
				{
					lock (_instanceLock)
					{
						if (_instance == null || _instance.IsDisposed)
						{
							_instance = new VolumeLibraryDialog();
						}
					}
				}

				return _instance;
			}
		}

		/// <summary>
		/// Settings must be read before `Reload`, because the view is rebuilt from
		/// `_volumeConfigList`.
		/// </summary>
		private void Initialize()
		{
			LoadHeliumFiles();
			Reload();
		}

		private void VolumeLibraryDialog_Load(object sender, EventArgs e)
		{
			Initialize();
		}

		private void Reload()
		{
			LoadVolumes();
		}

		private void LoadHeliumFiles()
		{
			_volumeConfigList = NordelinAppSettings.Instance.LoadVolumeConfigs();
		}

		/// <summary>
		/// Rebuilds every item from `_volumeConfigList` in list order and selects the first one.
		/// With an empty list the view stays empty and nothing is selected. `BeginUpdate` and
		/// `EndUpdate` hold back redrawing until all items are added.
		/// </summary>
		private void LoadVolumes()
		{
			List<int> selectedIndices = new List<int>();
			foreach (ListViewItem item in listViewVolumes.SelectedItems)
			{
				selectedIndices.Add(item.Index);
			}

			listViewVolumes.BeginUpdate();

			listViewVolumes.Items.Clear();

			foreach (VolumeConfig volumeConfig in _volumeConfigList)
			{
				AddVolume(volumeConfig);
			}

			if (_volumeConfigList.Count > 0)
			{
				listViewVolumes.Items[0].Selected = true;
				OnSelectionChanged((VolumeConfig)listViewVolumes.Items[0].Tag);
			}

			listViewVolumes.EndUpdate();
		}

		/// <summary>
		/// Image index 0 is the only image in `imageList1`. The Tag is what the other handlers cast
		/// back to `VolumeConfig`.
		/// </summary>
		private ListViewItem AddVolume(VolumeConfig volumeConfig)
		{
			ListViewItem item = new ListViewItem(volumeConfig.VolumeName, 0);
			item.Tag = volumeConfig;
			item.ImageIndex = 0;

			listViewVolumes.Items.Add(item);

			return item;
		}

		/// <summary>
		/// A double click on empty space hits no item and is ignored.
		/// </summary>
		private void listViewVolumes_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			var itemInfo = listViewVolumes.GetItemAt(e.X, e.Y);
			if (itemInfo == null)
			{
				return;
			}

			OpenVolume((VolumeConfig)itemInfo.Tag);
		}

		/// <summary>
		/// Steps from the `HeliumFilePath` file up to its folder, then resolves the volume root
		/// from there. The root is wrapped in quotes, so a path such as C:\Vols\My Photos reaches
		/// the new process as one argument and not two.
		/// </summary>
		private static void OpenVolume(VolumeConfig volumeConfig)
		{
			var folderPath = Path.GetDirectoryName(volumeConfig.HeliumFilePath);
			var volumeRootPath = VolumeUtil.FindVolumeRootPath(folderPath);

			var assemblyLocation = Assembly.GetExecutingAssembly().Location;
			Process.Start(assemblyLocation, String.Format("\"{0}\"", volumeRootPath));
		}

		/// <summary>
		/// The volume is added to the settings, the list and the view only when its cache file
		/// exists and it is not listed yet. It is then launched in its own process.
		/// </summary>
		private void OpenVolume(string volumeRootPath)
		{
			// The cache file path comes from the root. If the file is missing, the user gets a
			// message and nothing is added or launched.
			string heliumFilePath = VolumeUtil.GetVolumeCacheHeliumFile(volumeRootPath);
			if (!File.Exists(heliumFilePath))
			{
				StatusDialog.Show(this, "Open volume", "There was a problem opening the volume.");
				return;
			}

			// A volume already in the library is only launched.
			if (!_volumeConfigList.Exists(v => v.HeliumFilePath == heliumFilePath))
			{
				VolumeConfig volumeConfig = NordelinAppSettings.Instance.AddVolumeConfig(heliumFilePath);
				_volumeConfigList.Add(volumeConfig);

				AddVolume(volumeConfig);
			}

			var assemblyLocation = Assembly.GetExecutingAssembly().Location;
			Process.Start(assemblyLocation, String.Format("\"{0}\"", volumeRootPath));
		}

		/// <summary>
		/// A right click on an item opens the context menu at the pointer. A right click on empty
		/// space shows no menu. A left click on an item reports that item's config.
		/// </summary>
		private void listViewVolumes_MouseDown(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Right)
			{
				var itemInfo = listViewVolumes.GetItemAt(e.X, e.Y);
				if (itemInfo == null)
				{
					return;
				}

				UpdateContextMenuState(itemInfo);
				contextMenuStrip1.Show(listViewVolumes, e.X, e.Y);
			}
			else if (e.Button == MouseButtons.Left)
			{
				var itemInfo = listViewVolumes.GetItemAt(e.X, e.Y);
				if (itemInfo == null)
				{
					return;
				}

				OnSelectionChanged((VolumeConfig)itemInfo.Tag);
			}
		}

		private void UpdateContextMenuState(ListViewItem item)
		{
			foreach (ToolStripItem menuItem in contextMenuStrip1.Items)
			{
			}
		}

		private static void OnSelectionChanged(VolumeConfig volumeConfig)
		{
		}

		/// <summary>
		/// `HourGlass` sits in a using block, so it is disposed even when creating the cache folder
		/// throws. An `ArgumentException` leaves the list, the view and the settings unchanged.
		/// </summary>
		private void CreateNewVolume(string volumeRootPath, string volumeName)
		{
			VolumeConfig volumeConfig;

			try
			{
				using (var hourGlass = new HourGlass())
				{
					volumeConfig = VolumeUtil.CreateVolumeCacheFolder(volumeRootPath, volumeName);
					AddDefaultStorage(volumeConfig);
				}
			}
			catch (ArgumentException)
			{
				StatusDialog.Show(this, "Create new volume", "A new volume could not be created at the specified path.");
				return;
			}

			_volumeConfigList.Add(volumeConfig);

			// The new item starts in label edit, so the user can replace the default name, which
			// is the folder name, right away.
			ListViewItem volumeItem = AddVolume(volumeConfig);
			volumeItem.BeginEdit();

			// Saving comes last, after the new volume is in both the list and the view.
			NordelinAppSettings.Instance.SaveVolumeConfigs(_volumeConfigList);
		}

		/// <summary>
		/// Gives a newly created volume a Tier1 local storage adapter at the default local storage
		/// folder. If the runtime does not load, the method does nothing. Both paths past that
		/// check call `Shutdown`, so the runtime is not left running. The config is saved only when
		/// the adapter was created.
		/// </summary>
		private static void AddDefaultStorage(VolumeConfig volumeConfig)
		{
			VolumeRuntime volumeRuntime = VolumeRuntime.Load(volumeConfig.HeliumFilePath);

			if (volumeRuntime == null)
			{
				return;
			}

			AdapterConfig config = new AdapterConfig("Local Storage Adapter",
				typeof(FileSystemAdapter),
				new Dictionary<string, string> { { FileSystemAdapter.KEY_PATH, NordelinAppSettings.Instance.DefaultLocalStorageFolder } },
				StorageTier.Tier1);
			FileSystemAdapter adapter = FileSystemAdapter.Create(volumeRuntime.StoragePool.AdapterConnectivityEvent, config);

			if (adapter == null)
			{
				MessageBox.Show("Failed to add local storage @ path " + NordelinAppSettings.Instance.DefaultLocalStorageFolder);
				volumeRuntime.Shutdown();
				return;
			}

			volumeRuntime.StoragePool.AddAdapter(adapter);
			volumeRuntime.SaveConfig();
			volumeRuntime.Shutdown();
		}
		#region Event Handlers

		public void Exit()
		{
			Close();
		}

		private void closeToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Exit();
		}

		private void optionsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			AppOptionsDialog optionsDialog = new AppOptionsDialog();
			optionsDialog.ShowDialog(this);
		}

		/// <summary>
		/// The picker starts at the volumes root folder. A path for which `FindVolumeRootPath`
		/// returns a root already belongs to a volume, so no new volume is made there.
		/// </summary>
		private void toolStripMenuItemNewVolume_Click(object sender, EventArgs e)
		{
			folderBrowserDialog1.Description = "Select Nordelin volume folder to create";
			folderBrowserDialog1.ShowNewFolderButton = true;
			folderBrowserDialog1.RootFolder = Environment.SpecialFolder.Personal;
			folderBrowserDialog1.SelectedPath = NordelinAppSettings.Instance.VolumesFolderRootPath;

			var dialogResults = folderBrowserDialog1.ShowDialog(this);
			if (dialogResults != DialogResult.OK)
			{
				return;
			}

			string volumeRootPath = VolumeUtil.FindVolumeRootPath(folderBrowserDialog1.SelectedPath);
			if (!String.IsNullOrEmpty(volumeRootPath))
			{
				StatusDialog.Show(this, "New volume", "A new Nordelin volume cannot be created under another volume.");
				return;
			}

			volumeRootPath = folderBrowserDialog1.SelectedPath;
			CreateNewVolume(volumeRootPath, Path.GetFileName(volumeRootPath));
		}

		private void heliumWebsiteToolStripMenuItem_Click(object sender, EventArgs e)
		{
			Process.Start(CoreSettings.Instance.NordelinWebsiteURL);
		}

		private void listViewVolumes_SelectedIndexChanged(object sender, EventArgs e)
		{
			OnSelectionChanged(null);
		}

		private void listViewVolumes_BeforeLabelEdit(object sender, LabelEditEventArgs e)
		{
		}

		/// <summary>
		/// An empty or null label keeps the stored name. Otherwise the new name goes into the
		/// config and is saved through `HeliumFile.SaveConfig`.
		/// </summary>
		private void listViewVolumes_AfterLabelEdit(object sender, LabelEditEventArgs e)
		{
			var volumeItem = listViewVolumes.Items[e.Item];
			var volumeConfig = (VolumeConfig)volumeItem.Tag;

			if (String.IsNullOrEmpty(e.Label))
			{
				return;
			}

			volumeConfig.VolumeName = e.Label;
			HeliumFile.SaveConfig(volumeConfig);
		}

		private void toolStripMenuItemOpen_Click(object sender, EventArgs e)
		{
			folderBrowserDialog1.Description = "Select Nordelin volume to open";
			folderBrowserDialog1.ShowNewFolderButton = false;

			var dialogResults = folderBrowserDialog1.ShowDialog(this);
			if (dialogResults != DialogResult.OK)
			{
				return;
			}

			// The chosen folder may be anywhere inside a volume, because `FindVolumeRootPath`
			// resolves it to the root. An empty result means no volume was found.
			string volumeRootPath = VolumeUtil.FindVolumeRootPath(folderBrowserDialog1.SelectedPath);
			if (String.IsNullOrEmpty(volumeRootPath))
			{
				StatusDialog.Show(this, "Open volume", "Nordelin not found in the specified folder.");
				return;
			}

			OpenVolume(volumeRootPath);
		}

		private void listViewVolumes_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.F5)
			{
				listViewVolumes.Sort();
			}
		}

		private void toolStripMenuItemUpdates_Click(object sender, EventArgs e)
		{
			AutoUpdater.Instance.CheckForUpdates(true);
		}

		private void toolStripMenuItemAbout_Click(object sender, EventArgs e)
		{
			var aboutDialog = new AboutDialog("Nordelin");
			aboutDialog.ShowDialog(this);
		}

		private void openToolStripMenuItem_Click(object sender, EventArgs e)
		{
			OpenSelectedVolumes();
		}

		private void OpenSelectedVolumes()
		{
			foreach (ListViewItem item in listViewVolumes.SelectedItems)
			{
				OpenVolume((VolumeConfig)item.Tag);
			}
		}

		private void renameToolStripMenuItem_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem item in listViewVolumes.SelectedItems)
			{
				item.BeginEdit();
			}
		}

		/// <summary>
		/// Any result other than Cancel goes ahead. Each selected entry leaves both the list and
		/// the view, and the settings are then saved once.
		/// </summary>
		private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
		{
			DeleteConfirmDialog deleteConfirmDialog = new DeleteConfirmDialog("Delete volume from library?",
				"Note: this will not destroy the stored data and will only remove it from the library.");
			DialogResult result = deleteConfirmDialog.ShowDialog(this);
			if (result == DialogResult.Cancel)
			{
				return;
			}

			foreach (ListViewItem item in listViewVolumes.SelectedItems)
			{
				VolumeConfig volumeConfig = (VolumeConfig)item.Tag;
				_volumeConfigList.Remove(volumeConfig);
				item.Remove();
			}

			NordelinAppSettings.Instance.SaveVolumeConfigs(_volumeConfigList);
		}

		#endregion
	}
}
