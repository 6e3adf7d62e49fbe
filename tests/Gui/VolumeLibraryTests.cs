/*
 * Drives the volume library window and its private menu handlers inside a GUI session, and checks
 * each action against what is saved in the app settings and the volume files, not only against the
 * list view. Each test class instance creates its own GuiSession and disposes it after the test.
 * The first test runs its steps in order on one dialog: list, create, rename, delete, options,
 * about. The second test opens a selected volume, then looks for the started process after the UI
 * block has ended.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Nordelin.Controls.Utils;
using Nordelin.Core.Config;
using Nordelin.Core.Runtime;
using Nordelin.Dialogs;
using Xunit;
using static Nordelin.Tests.Gui.GuiSession;

namespace Nordelin.Tests.Gui
{
    public class VolumeLibraryTests : IDisposable
    {
        private readonly GuiSession _session = new GuiSession();

        public void Dispose()
        {
            _session.Dispose();
        }

        /// <summary>
        /// Nordelin.exe without a volume: the library lists the volumes of its settings; New
        /// volume creates one with default local storage named after its folder, which is then
        /// renamed; Delete asks first, Cancel keeps it; Options switches start at login; About.
        /// </summary>
        [Fact]
        public void LibraryListsCreatesRenamesRemovesAndShowsOptions()
        {
            // The Photos volume is registered before the dialog is built, so the list starts with
            // exactly one item.
            var existing = VolumeUtil.CreateVolumeCacheFolder(_session.Folder("Photos"), "Photos");
            NordelinAppSettings.Instance.AddVolumeConfig(existing.HeliumFilePath);
            // The volumes root is set to the Music folder, which is why the volume that New volume
            // creates is expected under the name Music.
            NordelinAppSettings.Instance.VolumesFolderRootPath = _session.Folder("Music");

            RunUi(() =>
            {
                var dialog = new VolumeLibraryDialog();
                dialog.Show();
                var list = Field<ListView>(dialog, "listViewVolumes");
                Assert.Equal(new[] { "Photos" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));

                Answer(() => Click(dialog, "toolStripMenuItemNewVolume_Click"), "OK");
                var created = list.Items.Cast<ListViewItem>().Single(i => i.Text == "Music");
                // The item's Tag carries the volume config, and its file is loaded again so that
                // the checks read what was written to disk.
                var config = HeliumFile.LoadVolumeConfig(((Nordelin.Core.Config.Models.VolumeConfig)created.Tag).HeliumFilePath);
                Assert.Equal("Music", config.VolumeName);
                // The new volume is expected to hold exactly one adapter, whose path setting is
                // the default local storage folder.
                Assert.Equal(NordelinAppSettings.Instance.DefaultLocalStorageFolder, config.Adapters.Single().DeviceSettings["path"]);

                // Calling the private AfterLabelEdit handler with the item's index and the new
                // label acts as the end of an in-place rename of that list item.
                dialog.GetType().GetMethod("listViewVolumes_AfterLabelEdit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(dialog, new object[] { list, new LabelEditEventArgs(created.Index, "Tunes") });
                Assert.Equal("Tunes", HeliumFile.LoadVolumeConfig(config.HeliumFilePath).VolumeName);

                list.SelectedItems.Clear();
                // Item 0 is Photos here, so after Delete only the renamed volume, Tunes, is left
                // in the settings.
                list.Items[0].Selected = true;
                // The first Delete is answered with Cancel, and the list must still hold both
                // volumes.
                Assert.Contains("Delete volume from library?", Answer(() => Click(dialog, "deleteToolStripMenuItem_Click"), "Cancel"));
                Assert.Equal(2, list.Items.Count);
                Answer(() => Click(dialog, "deleteToolStripMenuItem_Click"), "Delete");
                Assert.Equal(new[] { "Tunes" }, NordelinAppSettings.Instance.LoadVolumeConfigs().Select(c => c.VolumeName));

                // Options is answered twice, first turning its checkbox on and then off, so the
                // test also leaves start at login disabled.
                Answer(() => Click(dialog, "optionsToolStripMenuItem_Click"), "OK", d => Find<CheckBox>(d, c => true).Checked = true);
                Assert.True(AutoStartUtil.IsAutoStartEnabled());
                Answer(() => Click(dialog, "optionsToolStripMenuItem_Click"), "OK", d => Find<CheckBox>(d, c => true).Checked = false);
                Assert.False(AutoStartUtil.IsAutoStartEnabled());

                Assert.Contains("Nordelin", Answer(() => Click(dialog, "toolStripMenuItemAbout_Click"), "OK"));
            });
        }

        /// <summary>
        /// Open on the selected volume starts a second Nordelin process for that volume.
        /// </summary>
        [Fact]
        public void OpenSelectedStartsAProcessForTheVolume()
        {
            var root = _session.Folder("Photos");
            NordelinAppSettings.Instance.AddVolumeConfig(VolumeUtil.CreateVolumeCacheFolder(root, "Photos").HeliumFilePath);

            RunUi(() =>
            {
                var dialog = new VolumeLibraryDialog();
                dialog.Show();
                Field<ListView>(dialog, "listViewVolumes").Items[0].Selected = true;
                Click(dialog, "openToolStripMenuItem_Click");
                dialog.Close();
            });
            // After the dialog closes, the /proc entries are polled until a command line has an
            // argument ending in Nordelin.exe (arguments are NUL-separated) and contains the
            // volume folder. An IOException counts as no match, which covers a process that exits
            // while it is being read.
            Assert.True(Pump(() => Directory.GetDirectories("/proc").Any(dir =>
            {
                try
                {
                    var commandLine = File.ReadAllText(Path.Combine(dir, "cmdline"));
                    return commandLine.Contains("Nordelin.exe\0") && commandLine.Contains(root);
                }
                catch (IOException) { return false; }
            })));
        }
    }
}
