/*
 * Drives the volume view window over a volume runtime with local folder storage, checking file
 * states, saved revisions, storage adapters and saved options. Each test builds its volume with
 * CreateVolume, which saves the adapter into the volume file. It then opens the window with Open,
 * which waits until the storage pool is online before any menu is used. Results are read through
 * Rows, which flattens each list row into one string, and through the volume file reloaded from
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Nordelin.Controls;
using Nordelin.Core.Adapters;
using Nordelin.Core.Adapters.LocalStorage;
using Nordelin.Core.Config;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Runtime;
using Nordelin.Dialogs;
using Xunit;
using static Nordelin.Tests.Gui.GuiSession;

namespace Nordelin.Tests.Gui
{
    public class VolumeViewTests : IDisposable
    {
        private readonly GuiSession _session = new GuiSession();

        public void Dispose()
        {
            _session.Dispose();
        }

        /// <summary>
        /// A volume folder with local folder storage, as the library creates it.
        /// </summary>
        private VolumeRuntime CreateVolume(string name, string volumeId = null)
        {
            // Passing a volume id picks the three-argument overload; without one, the two-argument
            // overload is used.
            var root = _session.Folder(name);
            var config = volumeId == null ? VolumeUtil.CreateVolumeCacheFolder(root, name) : VolumeUtil.CreateVolumeCacheFolder(root, name, volumeId);
            var runtime = NordelinRuntime.Instance.LoadVolume(config.HeliumFilePath);
            // The storage path is the same for every volume in one session: the storage folder
            // under the session root.
            var adapterConfig = new AdapterConfig("Local Storage Adapter", typeof(FileSystemAdapter),
                new Dictionary<string, string> { { "path", Path.Combine(_session.Root, "storage") } }, StorageTier.Tier1);
            runtime.StoragePool.AddAdapter(FileSystemAdapter.Create(runtime.StoragePool.AdapterConnectivityEvent, adapterConfig));
            // Saving the config writes the added adapter into the volume file, which later checks
            // reload from disk.
            runtime.SaveConfig();
            return runtime;
        }

        private static CloudViewDialog Open(VolumeRuntime runtime)
        {
            var dialog = new CloudViewDialog(runtime);
            dialog.Show();
            // Menu actions that read or write storage run only after the pool reports online, so a
            // failed wait stops the test here.
            Assert.True(Pump(() => runtime.StoragePool.IsOnline));
            return dialog;
        }

        private static string[] Rows(ListView list)
        {
            // SubItems[0] is the item text, so a row with the cells a.txt, Added and Unavailable
            // becomes "a.txt Added Unavailable". Trim removes the spaces that empty trailing cells
            // leave.
            return list.Items.Cast<ListViewItem>().Select(i => string.Join(" ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)).Trim()).ToArray();
        }

        private static string Save(CloudViewDialog dialog, VolumeRuntime runtime)
        {
            // The revision id is recorded before the click. The wait below ends only when the id
            // has changed and the commit processor is idle, so there must be pending changes, or
            // the wait fails.
            var before = runtime.Config.CurrentRevisionOID;
            Click(dialog, "toolStripMenuItemCommit_Click");
            // The second argument, 60, is larger than the one the other waits use, giving the
            // commit longer to finish.
            Assert.True(Pump(() => runtime.Config.CurrentRevisionOID != before && !runtime.CommitProcessor.IsBusy, 60));
            return runtime.Config.CurrentRevisionOID;
        }

        /// <summary>
        /// Nordelin.exe with a volume folder: the files show with state and health; Add files
        /// copies in; Save changes commits and shows "Last saved"; Retrieve all brings back a
        /// deleted file; Sync to revision switches to the older one, whose file Retrieve selected
        /// brings back; Options sets compression; About.
        /// </summary>
        [Fact]
        public void VolumeViewAddsSavesRetrievesSyncsAndSetsOptions()
        {
            var runtime = CreateVolume("Docs");
            // a.txt is written inside the volume folder, while b.txt is written outside it so that
            // Add files has something to copy in.
            File.WriteAllText(Path.Combine(runtime.FileSystemRootPath, "a.txt"), "first");
            var outside = Path.Combine(_session.Folder("outside"), "b.txt");
            File.WriteAllText(outside, "second");

            RunUi(() =>
            {
                var dialog = Open(runtime);
                var view = Field<UserControlCloudView>(dialog, "userControlCloudView1");
                var files = Find<ListView>(view, l => true);
                // Before the first save, the only file shows as Added, with health Unavailable.
                Assert.Equal(new[] { "a.txt Added Unavailable" }, Rows(files));

                view.AddFilesToCurrentDirectory(new[] { outside });
                // The rows are sorted so that the check does not depend on the order in which the
                // list shows them.
                Assert.Equal(new[] { "a.txt Added Unavailable", "b.txt Added Unavailable" }, Rows(files).OrderBy(r => r));

                var first = Save(dialog, runtime);
                // After the first save, every row should show Unmodified, and the status bar
                // should show the last-saved text.
                Assert.True(Pump(() => Rows(files).All(r => r.Contains("Unmodified"))));
                Assert.True(Pump(() => Field<ToolStripStatusLabel>(dialog, "toolStripStatusLabelInfo").Text.StartsWith("Last saved:")));

                // Changing a.txt gives the second save something to commit, so its revision id
                // must differ from the first.
                File.WriteAllText(Path.Combine(runtime.FileSystemRootPath, "a.txt"), "changed");
                var second = Save(dialog, runtime);
                Assert.NotEqual(first, second);

                // Retrieve all must restore b.txt after it is deleted from disk.
                File.Delete(Path.Combine(runtime.FileSystemRootPath, "b.txt"));
                Click(dialog, "toolStripMenuItemRetrieve_Click");
                Assert.True(Pump(() => File.Exists(Path.Combine(runtime.FileSystemRootPath, "b.txt"))));

                // In the revision list, the second row is selected. The check that follows expects
                // this to sync back to the first save.
                Answer(() => Click(dialog, "toolStripMenuItemSyncPrevious_Click"), "Sync",
                    d => Find<ListView>(d, l => true).Items[1].Selected = true);
                Assert.Equal(first, runtime.Config.CurrentRevisionOID);
                // On disk a.txt still holds "changed", so against the first revision it shows as
                // Modified until Retrieve selected restores "first".
                Assert.True(Pump(() => Rows(files).Any(r => r.StartsWith("a.txt Modified"))));
                var a = files.Items.Cast<ListViewItem>().Single(i => i.Text == "a.txt");
                a.Selected = true;
                Click(dialog, "toolStripMenuItemRetrieveSelectedFiles_Click");
                Assert.True(Pump(() => Rows(files).Any(r => r.StartsWith("a.txt Unmodified"))));
                Assert.Equal("first", File.ReadAllText(Path.Combine(runtime.FileSystemRootPath, "a.txt")));

                Answer(() => Click(dialog, "toolStripMenuItemOptions_Click"), "OK", d => Find<CheckBox>(d, c => true).Checked = true);
                // The compression setting is read from the volume file reloaded from disk, so it
                // must have been saved, not only set in the dialog.
                Assert.True(HeliumFile.LoadVolumeConfig(VolumeUtil.GetVolumeCacheHeliumFile(runtime.FileSystemRootPath)).CompressionEnabled);

                Assert.Contains("Version", Answer(() => Click(dialog, "aboutHeliumToolStripMenuItem_Click"), "OK"));
                dialog.Close();
            });
        }

        /// <summary>
        /// The storage panel: the wizard adds a local folder, and Delete removes storage after its
        /// confirm dialog (Cancel keeps it).
        /// </summary>
        [Fact]
        public void StoragePanelAddsLocalFolderAndDeletesStorage()
        {
            var runtime = CreateVolume("Docs");
            var folder = Path.Combine(_session.Root, "second-storage");

            RunUi(() =>
            {
                var dialog = Open(runtime);
                var storage = Field<ListView>(dialog, "listViewStorage");
                // The one storage row here is the local folder adapter added by CreateVolume.
                Assert.Single(storage.Items);

                Answer(() => Click(dialog, "toolStripMenuItemAddStorage_Click"), "Finish", d =>
                {
                    // Next > is pressed without choosing a storage type, and the visible text box
                    // is then filled with the new folder.
                    Press(d, "Next >");
                    Find<TextBox>(d, t => t.Visible).Text = folder;
                });
                Assert.Equal(2, storage.Items.Count);
                Assert.Contains(folder, HeliumFile.LoadVolumeConfig(VolumeUtil.GetVolumeCacheHeliumFile(runtime.FileSystemRootPath)).Adapters.Select(a => a.DeviceSettings["path"]));

                // The third cell of a storage row holds the folder path, which is how the new
                // storage is found.
                storage.Items.Cast<ListViewItem>().Single(i => i.SubItems[2].Text == folder).Selected = true;
                Assert.Contains("Delete storage from volume?", Answer(() => Click(dialog, "deleteToolStripMenuItem_Click"), "Cancel"));
                // After Cancel, the pool must still hold both adapters; after Delete, both the
                // list and the saved volume file must hold one.
                Assert.Equal(2, runtime.StoragePool.GetAdapters().Length);
                Answer(() => Click(dialog, "deleteToolStripMenuItem_Click"), "Delete");
                Assert.Single(storage.Items);
                Assert.Single(HeliumFile.LoadVolumeConfig(VolumeUtil.GetVolumeCacheHeliumFile(runtime.FileSystemRootPath)).Adapters);
                dialog.Close();
            });
        }

        /// <summary>
        /// The wizard adds Amazon S3 storage (moto_server stands in): Test authenticates, Finish
        /// adds it to the volume in tier 2, as set after the test (without RRS).
        /// </summary>
        [Fact]
        public void StorageWizardAddsAmazonS3AfterTest()
        {
            using (var cli = new Nordelin.Tests.Cli.CloudCmdSession())
            {
                // The "{0}" in the argument string is filled with the port that StartServer
                // returns.
                var port = cli.StartServer("moto_server", "-H 127.0.0.1 -p {0}");
                // The S3 endpoint setting is changed before the volume and the window are created,
                // so the wizard talks to the local server.
                CoreSettings.Instance.SetValue("a", "DefaultS3Endpoint", "http://127.0.0.1:" + port);
                var runtime = CreateVolume("Docs");

                RunUi(() =>
                {
                    var dialog = Open(runtime);
                    string tested = null;
                    Answer(() => Click(dialog, "toolStripMenuItemAddStorage_Click"), "Finish", d =>
                    {
                        Find<RadioButton>(d, r => r.Text.Contains("Amazon")).Checked = true;
                        Press(d, "Next >");
                        Find<TextBox>(d, t => t.Name == "textBoxS3AccessId").Text = "AKIDTEST";
                        Find<TextBox>(d, t => t.Name == "textBoxS3Secret").Text = "secret";
                        // Test is pressed inside the wizard, and its message box is answered OK.
                        // The text returned is checked after the wizard closes.
                        tested = Answer(() => Press(d, "Test"), "OK");
                        // Reduced redundancy is turned off after Test, so the saved adapter is
                        // expected to have no data_reliability value.
                        Find<CheckBox>(d, c => c.Name == "checkBoxRRS").Checked = false;
                    });
                    Assert.Contains("successfully authenticated", tested);
                    Assert.Contains("Amazon S3", Rows(Field<ListView>(dialog, "listViewStorage")).Single(r => r.StartsWith("Amazon")));
                    dialog.Close();
                });
                // The S3 adapter is found as the only one in tier 2; the local folder adapter from
                // CreateVolume is in tier 1.
                var s3 = HeliumFile.LoadVolumeConfig(VolumeUtil.GetVolumeCacheHeliumFile(runtime.FileSystemRootPath)).Adapters.Single(a => a.Tier == StorageTier.Tier2);
                Assert.Equal("AKIDTEST", s3.DeviceSettings["access_id"]);
                Assert.Null(s3.DeviceSettings["data_reliability"]);
            }
        }

        /// <summary>
        /// Cancel saving changes during a commit stops it, and the volume keeps its revision.
        /// </summary>
        [Fact]
        public void CancelStopsARunningCommit()
        {
            var runtime = CreateVolume("Docs");
            var path = Path.Combine(runtime.FileSystemRootPath, "big.bin");
            // The 32 MiB file keeps the commit running long enough to be cancelled partway. The
            // fixed seed, 5, gives the same bytes on each run.
            var data = new byte[32 * 1024 * 1024];
            new Random(5).NextBytes(data);
            File.WriteAllBytes(path, data);

            RunUi(() =>
            {
                var dialog = Open(runtime);
                Click(dialog, "toolStripMenuItemCommit_Click");
                // GetRequestByPath is null until the file is queued, so the wait ends only once
                // the commit has made progress on this file.
                Assert.True(Pump(() => { var request = runtime.CommitQueue.GetRequestByPath(path); return request != null && request.Progress > 0; }));
                Field<ToolStripMenuItem>(dialog, "toolStripMenuItemCommitCancel").PerformClick();
                Assert.True(Pump(() => !runtime.CommitProcessor.IsBusy, 60));
                // A commit cancelled on the first save leaves no current revision and an empty
                // revision history.
                Assert.True(string.IsNullOrEmpty(runtime.Config.CurrentRevisionOID));
                Assert.Empty(runtime.AtomRepository.GetRevisionHistory());
                dialog.Close();
            });
        }
    }
}
