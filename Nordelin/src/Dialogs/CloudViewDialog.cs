/*
 * Shows one volume's files in an embedded cloud view, with its storage adapters in a collapsible
 * list below, and keeps the menus and status bar in step with commit, sync, connectivity and
 * revision state. Load wires the runtime events and creates the connectivity monitor and the boot
 * sync processor. The version and health monitors are created and started only once the boot
 * processor raises BootComplete. Runtime event handlers push their UI updates onto the form's
 * thread through ThreadUtil.InvokeControlAction. Closing runs Uninitialize, which detaches the
 * handlers and shuts down whichever monitors exist by then. Each storage row carries its adapter
 * in Tag, which is how deletion finds the adapter to remove from the pool before the config is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Amazon.S3;
using Nordelin.Controls;
using Nordelin.Controls.Utils;
using Nordelin.Core.Adapters;
using Nordelin.Core.Adapters.LocalStorage;
using Nordelin.Core.Config;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Engine.ObjectStore.Models;
using Nordelin.Core.Runtime;
using Nordelin.Core.Util;

namespace Nordelin.Dialogs
{
    public partial class CloudViewDialog : Form
    {
        /// <summary>
        /// Shared by every handler here: it supplies the config, object store, file system, commit
        /// and sync processors and the storage pool.
        /// </summary>
        private readonly VolumeRuntime _volumeRuntime;

        /// <summary>
        /// The monitor fields stay null until created. The health and version monitors appear only
        /// after BootComplete, so every use in Uninitialize is null-checked.
        /// </summary>
        private ConnectivityMonitor _connectivityMonitor;
        private VolumeHealthMonitor _volumeHealthMonitor;
        private VolumeMonitor _versionMonitor;
        private VolumeSyncBootProcessor _volumeSyncBootProcessor;


        public CloudViewDialog(VolumeRuntime volumeRuntime)
        {
            // Must run before anything else so that listViewStorage and the other controls exist.
            InitializeComponent();

            _volumeRuntime = volumeRuntime;

            // Column 1 is Tier, so storage rows start out sorted by tier text in ascending order.
            // The comparer compares strings, so numeric tiers sort as text: "10" comes before "2".
            listViewStorage.ListViewItemSorter = new ListViewItemComparer(1);
        }

        private void CloudViewDialog_Load(object sender, EventArgs e)
        {
            Text = string.Format("Nordelin - {0}", _volumeRuntime.Config.VolumeName);

            // The trailing separator makes the root path denote a directory, e.g. a root of C:\vol
            // becomes C:\vol\.
            userControlCloudView1.InitializeVolume(_volumeRuntime,
                _volumeRuntime.FileSystemRootPath + Path.DirectorySeparatorChar);

            // The check mark and the collapsed state are both read from one setting so they agree
            // at start. Later the Click handler derives both from the check state.
            toolStripMenuItemManageStorage.Checked = NordelinAppSettings.Instance.ShowStoragePanel;
            splitContainer1.Panel2Collapsed = !NordelinAppSettings.Instance.ShowStoragePanel;

            UpdateStorage();

            // These set the menus and status bar from the current state once. After
            // SubscribeToEvents, runtime events keep them current.
            UpdateMenuItems();
            UpdateCommitCancelMenuItem();
            UpdateStatusBarText();
            SubscribeToEvents();

            _connectivityMonitor = ConnectivityMonitor.Create(_volumeRuntime);
            _volumeSyncBootProcessor = VolumeSyncBootProcessor.Create(_volumeRuntime);

            // This only subscribes. The version and health monitors wait for this event, so they
            // do not run until the boot sync has finished.
            _volumeSyncBootProcessor.BootComplete.Event += BootComplete_Event;
        }

        #region version monitor events

        private void BootComplete_Event(EventArgs obj)
        {
            // The handler is attached before Start, so a new version found right away is not
            // missed by this form.
            _versionMonitor = VolumeMonitor.Create(_volumeRuntime);
            _versionMonitor.NewVersionDetected.Event += NewVersionDetected_Event;
            _versionMonitor.Start();

            _volumeHealthMonitor = VolumeHealthMonitor.Create(_volumeRuntime);
            _volumeHealthMonitor.HealthUpdate.Event += HealthUpdate_Event;
            _volumeHealthMonitor.Start();
        }

        private void HealthUpdate_Event(EventArgs obj)
        {
        }

        /// <summary>
        /// Answering No leaves the current revision and the local changes untouched. Yes runs the
        /// sync through AsyncUtil.CallAsync, off the calling thread.
        /// </summary>
        private void NewVersionDetected_Event(EventArgs obj)
        {
            DialogResult result = MessageBox.Show("A new version is available, do you want to discard your current changes and sync?  (Retrieved files will not be affected)",
                "Nordelin Synchronization", MessageBoxButtons.YesNo);

            if (result == DialogResult.No)
            {
                return;
            }

            AsyncUtil.CallAsync(() =>
                                    {
                                        // cache this value before resync because resyncing will overwrite the value
                                        string oldRevision = _volumeRuntime.Config.CurrentRevisionOID;

                                        bool syncSuccessful = SyncToLatestRevision();

                                        if (!syncSuccessful)
                                        {
                                            // The dialog is shown on the form's own thread.
                                            ThreadUtil.InvokeControlAction(this, x => StatusDialog.Show(x, "Sync to latest version",
                                                              "Nordelin failed to sync to the latest version."));

                                            // if the sync is not successful, restore the old version
                                            _volumeRuntime.FileSystem.SyncToRevision(oldRevision);
                                            // Both the file system and the recorded revision go
                                            // back to the cached value, so the view and the config
                                            // agree again after a failed sync.
                                            _volumeRuntime.SetRevision(oldRevision);
                                        }
                                    });
        }

        /// <summary>
        /// Returns false, changing nothing, when the store has no revision. Otherwise it syncs the
        /// file system first and only then records the new revision, so the recorded revision
        /// matches the files.
        /// </summary>
        private bool SyncToLatestRevision()
        {
            RevisionDescription latest = _volumeRuntime.ObjectStore.GetMostRecentRevision();
            if (latest == null)
            {
                return false;
            }

            _volumeRuntime.FileSystem.SyncToRevision(latest.CommitOID);
            _volumeRuntime.SetRevision(latest.CommitOID);

            return true;
        }

        #endregion

        private void Uninitialize()
        {
            // Detaches the runtime events first, so no handler touches the form while the monitors
            // are shut down.
            UnsubscribeFromEvents();

            // A boot sync still running when the form closes then starts no monitors for it.
            if (_volumeSyncBootProcessor != null)
            {
                _volumeSyncBootProcessor.BootComplete.Event -= BootComplete_Event;
                _volumeSyncBootProcessor.Uninitialize();
            }

            if (_connectivityMonitor != null)
            {
                _connectivityMonitor.Uninitialize();
            }

            if (_volumeHealthMonitor != null)
            {
                _volumeHealthMonitor.HealthUpdate.Event -= HealthUpdate_Event;
                _volumeHealthMonitor.Uninitialize();
            }

            if (_versionMonitor != null)
            {
                _versionMonitor.NewVersionDetected.Event -= NewVersionDetected_Event;
                _versionMonitor.Uninitialize();
            }

            userControlCloudView1.Uninitialize();
        }

        #region event handling

        /// <summary>
        /// Every event added here must also be removed in UnsubscribeFromEvents, or the runtime
        /// would keep calling into a closed form.
        /// </summary>
        private void SubscribeToEvents()
        {
            _volumeRuntime.CommitProcessor.CommitEvent.Event += CommitEvent_Event;
            _volumeRuntime.StoragePool.ConnectivityEvent.Event += ConnectivityEvent_Event;
            _volumeRuntime.RevisionChanged.Event += RevisionChanged_Event;
            _volumeRuntime.SyncProcessor.SyncEvent.Event += SyncEvent_Event;
        }

        private void UnsubscribeFromEvents()
        {
            _volumeRuntime.CommitProcessor.CommitEvent.Event -= CommitEvent_Event;
            _volumeRuntime.StoragePool.ConnectivityEvent.Event -= ConnectivityEvent_Event;
            _volumeRuntime.RevisionChanged.Event -= RevisionChanged_Event;
            _volumeRuntime.SyncProcessor.SyncEvent.Event -= SyncEvent_Event;
            userControlCloudView1.Uninitialize();
        }

        /// <summary>
        /// A sync only changes busy and out-of-sync state, so only the icons are refreshed.
        /// </summary>
        private void SyncEvent_Event(EventArgs obj)
        {
            ThreadUtil.InvokeControlAction(this, x => x.UpdateStatusBarIcons());
        }

        /// <summary>
        /// A new revision changes both the "Last saved" text and the out-of-sync icon, so the whole
        /// status bar is redrawn.
        /// </summary>
        private void RevisionChanged_Event(EventArgs obj)
        {
            ThreadUtil.InvokeControlAction(this, x => x.UpdateStatusBar());
        }

        private void ConnectivityEvent_Event(EventArgs obj)
        {
            ThreadUtil.InvokeControlAction(this, x =>
                                                     {
                                                         x.UpdateMenuItems();
                                                         x.UpdateCommitCancelMenuItem();
                                                     });
        }

        /// <summary>
        /// A commit changes busy state and can produce a new revision, so the status bar and both
        /// menu states are refreshed together.
        /// </summary>
        private void CommitEvent_Event(EventArgs obj)
        {
            ThreadUtil.InvokeControlAction(this, x =>
                                                     {
                                                         UpdateStatusBar();
                                                         UpdateCommitCancelMenuItem();
                                                         UpdateMenuItems();
                                                     });
        }

        #endregion

        #region GUI Actions

        private void UpdateCommitCancelMenuItem()
        {
            bool isBusy = _volumeRuntime.CommitProcessor.IsBusy;
            // Cancel is enabled exactly while a commit is running.
            toolStripMenuItemCommitCancel.Enabled = isBusy;
        }

        private void UpdateMenuItems()
        {
            bool isBusy = _volumeRuntime.CommitProcessor.IsBusy;
            // Syncing to a revision is blocked while a commit is in progress.
            toolStripMenuItemSyncRevision.Enabled = !isBusy;
        }

        private void UpdateStatusBar()
        {
            UpdateStatusBarText();
            UpdateStatusBarIcons();
        }

        private void UpdateStatusBarIcons()
        {
            bool isBusy = _volumeRuntime.CommitProcessor.IsBusy;
            // The busy icon shows while either the commit or the sync processor is busy.
            toolStripStatusLabelBusy.Visible = isBusy || _volumeRuntime.SyncProcessor.IsBusy;

            string revOID = _volumeRuntime.Config.CurrentRevisionOID;

            // Without a current revision the out-of-sync icon keeps whatever visibility it already
            // had.
            if (string.IsNullOrEmpty(revOID))
            {
                return;
            }

            List<RevisionDescription> revisions = _volumeRuntime.ObjectStore.GetRevisionHistory();

            // This treats the last history entry as the newest. An empty history hides the icon,
            // and any other current revision shows it.
            toolStripStatusLabelOutOfSync.Visible = revisions.Count > 0
                                                    && revisions[revisions.Count - 1].CommitOID != revOID;
        }

        private void UpdateStatusBarText()
        {
            string revOID = _volumeRuntime.Config.CurrentRevisionOID;

            // With no revision, or no commit node for it, the label keeps its previous text.
            if (string.IsNullOrEmpty(revOID))
            {
                return;
            }

            CommitNode commitNode = _volumeRuntime.ObjectStore.LoadCommitNode(revOID);

            if (commitNode == null)
            {
                return;
            }

            DateTime timeNow = DateTime.UtcNow;

            // The commit time is subtracted from UtcNow, so it is treated as UTC, which is why it
            // is converted with ToLocalTime below.
            TimeSpan measurement = timeNow - commitNode.Info.CommitTime;

            string val;
            if (measurement < new TimeSpan(24, 0, 0))
            {
                // Minutes is already 0–59, so the modulo has no effect. For 2 h 5 min 30 s,
                // TotalHours is 2.09, so hours = 2, minutes = 5, giving "2 hours and 5 minutes
                // ago". For 90 min, hours = 1, giving "1 hour and 30 minutes ago".
                int minutes = (measurement.Minutes % 60);
                int hours = (int)measurement.TotalHours;
                if (hours < 1)
                {
                    // A gap of 0 whole minutes reads as "less than a minute ago". 45 seconds gives
                    // minutes = 0.
                    val = minutes < 1 ? "less than a minute ago." : string.Format("{0} minutes ago", minutes);
                }
                else
                {
                    val = hours == 1
                              ? string.Format("{0} hour and {1} minutes ago", hours, minutes)
                              : string.Format("{0} hours and {1} minutes ago", hours, minutes);
                }
            }
            else
            {
                // At 24 hours or more the label shows the absolute local time instead of a
                // relative one.
                DateTime time = commitNode.Info.CommitTime;
                val = time.ToLocalTime().ToString();
            }

            toolStripStatusLabelInfo.Text = string.Format("Last saved: {0}", val);
        }

        #endregion

        public void Exit()
        {
            // Closing a form that is already disposed would throw, so this is a no-op then.
            if (IsDisposed)
            {
                return;
            }

            Close();
        }

        private void BeginCommit()
        {
            // A commit needs at least one connected adapter. With none, the user is told and
            // nothing is committed.
            if (_volumeRuntime.StoragePool.ConnectedAdapters.Count == 0)
            {
                StatusDialog.Show(this, "Adapters", "There are no connected adapters.  Either the adapters are offline or adapters need to be added.");
                return;
            }

            userControlCloudView1.CommitChanges();

            // Refreshing right away enables Cancel and shows the busy icon without waiting for the
            // next CommitEvent.
            UpdateCommitCancelMenuItem();
            UpdateMenuItems();
            UpdateStatusBarIcons();
        }

        private void toolStripMenuItemCommitCancel_Click(object sender, EventArgs e)
        {
            // The cancel request runs through AsyncUtil.CallAsync instead of on the click
            // handler's thread.
            AsyncUtil.CallAsync(_volumeRuntime.CommitProcessor.CancelCommit);
        }

        private void toolStripMenuItemRetrieve_Click(object sender, EventArgs e)
        {
            // The "Retrieve all files" and "Retrieve selected files" items both call
            // ExportSelected.
            userControlCloudView1.ExportSelected();
        }

        private void toolStripMenuItemCommit_Click(object sender, EventArgs e)
        {
            BeginCommit();
        }

        private void toolStripMenuItemWebsite_Click(object sender, EventArgs e)
        {
            // Process.Start opens the configured URL with the system's default handler.
            Process.Start(CoreSettings.Instance.NordelinWebsiteURL);
        }

        private void aboutHeliumToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutDialog aboutDialog = new AboutDialog("Helium Cloud Storage");
            aboutDialog.ShowDialog(this);
        }

        private void toolStripMenuItemOptions_Click(object sender, EventArgs e)
        {
            VolumeOptionsDialog options = new VolumeOptionsDialog(_volumeRuntime);
            options.ShowDialog(this);
        }

        private void OpenFileAddDialog()
        {
            // Clearing FileName stops the previous pick from showing again. The dialog allows
            // several files to be picked at once.
            openFileDialog1.FileName = null;
            openFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            openFileDialog1.ShowDialog();

            userControlCloudView1.AddFilesToCurrentDirectory(openFileDialog1.FileNames);
        }

        private void toolStripMenuItemSyncPrevious_Click(object sender, EventArgs e)
        {
            RevisionHistoryDialog historyDialog = new RevisionHistoryDialog(_volumeRuntime);
            // Shown modally with no owner passed.
            historyDialog.ShowDialog();
        }

        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Exit();
        }

        private void timerLastSaved_Tick(object sender, EventArgs e)
        {
            // The timer fires every 30 seconds, so the relative "minutes ago" text stays current
            // between commits.
            UpdateStatusBarText();
        }

        private void toolStripMenuItemAddFiles_Click(object sender, EventArgs e)
        {
            OpenFileAddDialog();
        }

        private void toolStripMenuItemManageStorage_Click(object sender, EventArgs e)
        {
            // CheckOnClick has already flipped Checked before Click fires, so Checked holds the
            // new state. The setting is saved from that state.
            splitContainer1.Panel2Collapsed = !toolStripMenuItemManageStorage.Checked;
            NordelinAppSettings.Instance.ShowStoragePanel = !splitContainer1.Panel2Collapsed;
        }

        private void CloudViewDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }

            // Tears down the monitors and event handlers before the form goes away.
            Uninitialize();
        }

        private void toolStripMenuItemRetrieveSelectedFiles_Click(object sender, EventArgs e)
        {
            userControlCloudView1.ExportSelected();
        }

        private void UpdateStorage()
        {
            // BeginUpdate stops redraws while the list is rebuilt. EndUpdate sits in finally, so
            // drawing resumes even if an adapter throws.
            listViewStorage.BeginUpdate();

            try
            {
                listViewStorage.Items.Clear();
                IEnumerable<INordelinAdapter> adapters = _volumeRuntime.StoragePool.GetAdapters();
                foreach (INordelinAdapter adapter in adapters)
                {
                    ListViewItem adapterEntry;

                    if (adapter is S3Adapter)
                    {
                        adapterEntry = GetAmazonS3StorageEntry(adapter);
                    }
                    else if (adapter is FileSystemAdapter)
                    {
                        adapterEntry = GetFileSystemStorageEntry(adapter);
                    }
                    else
                    {
                        // Adapters that are neither S3 nor file-system adapters get no row.
                        continue;
                    }

                    listViewStorage.Items.Add(adapterEntry);
                }

                // In WinForms a width of -1 sizes the column to its longest item, and -2 sizes it
                // to its header, stretching the last column over the remaining width.
                listViewStorage.Columns[0].Width = -1;
                listViewStorage.Columns[2].Width = -2;
            }
            finally
            {
                listViewStorage.EndUpdate();
            }
        }

        /// <summary>
        /// Builds an S3 row from the adapter's config: type, tier and access id.
        /// </summary>
        private static ListViewItem GetAmazonS3StorageEntry(INordelinAdapter adapter)
        {
            AdapterConfig adapterConfig = adapter.GetConfig();

            ListViewItem entry = new ListViewItem(new[]
                                                      {
                                                          "Amazon S3", adapterConfig.Tier.ToString(),
                                                          string.Format("AccessId = {0}",
                                                                        adapterConfig.DeviceSettings[S3Adapter.KEY_ACCESS_ID])
                                                      });
            // The delete handler casts Tag back to INordelinAdapter, so every row must carry its
            // adapter here.
            entry.Tag = adapter;

            return entry;
        }

        private static ListViewItem GetFileSystemStorageEntry(INordelinAdapter adapter)
        {
            AdapterConfig adapterConfig = adapter.GetConfig();

            ListViewItem entry = new ListViewItem(new[]
                                                      {
                                                          "Local Storage", adapterConfig.Tier.ToString(), adapterConfig.DeviceSettings[FileSystemAdapter.KEY_PATH]
                                                      });

            // The delete handler reads this Tag back as the adapter.
            entry.Tag = adapter;

            return entry;
        }

        private void listViewStorage_MouseDown(object sender, MouseEventArgs e)
        {


            // The context menu opens only for a right click that lands on a row. Clicks on empty
            // space show nothing.
            if (e.Button == MouseButtons.Right)
            {
                // determine if they clicked on an item
                ListViewItem i = listViewStorage.GetItemAt(e.X, e.Y);

                // if they clicked on an item:
                if (i == null)
                {
                    return;
                }

                contextMenuStrip1.Show(listViewStorage, e.X, e.Y);
            }
        }

        private void toolStripMenuItemAddStorage_Click(object sender, EventArgs e)
        {
            AddStorageWizard wizard = new AddStorageWizard(_volumeRuntime);
            wizard.ShowDialog(this);
            // The list is rebuilt after the wizard closes, whatever its result.
            UpdateStorage();
        }

        private void deleteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DeleteConfirmDialog dialog = new DeleteConfirmDialog("Delete storage from volume?", "Note, this will not remove the data and will only remove the adapter.");
            DialogResult result = dialog.ShowDialog(this);

            // Only Cancel stops the deletion; any other result goes ahead.
            if (result == DialogResult.Cancel)
            {
                return;
            }

            foreach (ListViewItem i in listViewStorage.SelectedItems)
            {
                INordelinAdapter a = (INordelinAdapter) i.Tag;

                // This removes the adapter from the pool and its row from the list. The config is
                // saved once, after every selected row has been handled.
                _volumeRuntime.StoragePool.RemoveAdapter(a);
                i.Remove();
            }

            _volumeRuntime.SaveConfig();
        }

        private void listViewStorage_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Each header click installs a fresh ascending comparer, so clicking the same column
            // twice does not reverse the order.
            listViewStorage.ListViewItemSorter = new ListViewItemComparer(e.Column);
            listViewStorage.Sort();
        }

        private class ListViewItemComparer : System.Collections.IComparer
        {
            private readonly int col;
            public ListViewItemComparer(int column)
            {
                col = column;
            }
            public int Compare(object x, object y)
            {
                // Compares the sub-item text of the chosen column with string.Compare, which is
                // culture-sensitive.
                return string.Compare(((ListViewItem) x).SubItems[col].Text, ((ListViewItem) y).SubItems[col].Text);
            }
        }
    }
}
