/*
 * Fills a three-column list from the volume's object store and tags each row with its
 * RevisionDescription, so the Sync handler can read the commit id back from the selected row. The
 * row whose CommitOID equals the config's CurrentRevisionOID is marked once, while the list is
 * built, so the mark is not moved after a sync while the dialog stays open.
 */
using System;
using System.Windows.Forms;
using Nordelin.Controls;
using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Runtime;

namespace Nordelin.Dialogs
{
    /// <summary>
    /// Lists the revisions of the volume, newest first, marking the one showing. Sync
    /// switches the volume to the selected revision, as "rev set" does.
    /// </summary>
    public class RevisionHistoryDialog : MessageDialogBase
    {
        private readonly VolumeRuntime _volumeRuntime;
        private readonly ListView _listViewRevisions = new ListView
                                                           {
                                                               View = View.Details,
                                                               FullRowSelect = true,
                                                               MultiSelect = false,
                                                               HideSelection = false
                                                           };

        public RevisionHistoryDialog(VolumeRuntime volumeRuntime) : base("Sync to revision")
        {
            _volumeRuntime = volumeRuntime;
            _listViewRevisions.Columns.Add("Saved", 130);
            _listViewRevisions.Columns.Add("Description", 130);
            _listViewRevisions.Columns.Add("Showing", 60);

            // GetRevisionHistory returns the oldest first.
            foreach (RevisionDescription revision in volumeRuntime.ObjectStore.GetRevisionHistory())
            {
                bool current = revision.CommitOID == volumeRuntime.Config.CurrentRevisionOID;
                // The saved time is shown in local time; rows that are not current get an empty
                // Showing cell.
                var item = new ListViewItem(new[] { revision.CreatedAt.ToLocalTime().ToString(), revision.Description, current ? "yes" : string.Empty });
                item.Tag = revision;
                // Inserting every row at index 0 reverses the oldest-first history, so the newest
                // revision ends up at the top.
                _listViewRevisions.Items.Insert(0, item);
            }

            AddText("Select the revision to sync the volume to.", false);
            AddControl(_listViewRevisions, 200);
            var sync = CreateButton("Sync", DialogResult.OK);
            sync.Click += buttonSync_Click;
            AddButtons(sync, CreateButton("Close", DialogResult.Cancel));
        }

        /// <summary>
        /// The file system is synced to the revision before the runtime records it.
        /// </summary>
        private void buttonSync_Click(object sender, EventArgs e)
        {
            // With no row selected the handler returns without syncing.
            if (_listViewRevisions.SelectedItems.Count == 0)
                return;

            var revision = (RevisionDescription)_listViewRevisions.SelectedItems[0].Tag;
            // If SyncToRevision throws, SetRevision is not reached, so the runtime keeps the
            // revision it had.
            _volumeRuntime.FileSystem.SyncToRevision(revision.CommitOID);
            _volumeRuntime.SetRevision(revision.CommitOID);
        }
    }
}
