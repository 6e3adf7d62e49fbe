using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Nordelin.Controls.Utils;
using Nordelin.Core.Engine.FileSystem.Models;
using Nordelin.Core.Engine.ObjectStore.Models;
using Nordelin.Core.Engine.Processors;
using Nordelin.Core.Runtime;

namespace Nordelin.Controls
{
    /// <summary>
    /// Shows one folder of a volume: its files and subfolders with their local state, cloud health
    /// and the progress of a running commit or retrieval. Opening a folder shows it, ".." goes up.
    /// The view follows the file system's node change events and reloads after commits and
    /// revision changes.
    /// </summary>
    public class UserControlCloudView : UserControl
    {
        private const string PARENT_FOLDER = "..";

        private readonly Label _labelPath = new Label { Dock = DockStyle.Top, Height = 20, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        private readonly ListView _listViewFiles = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };

        private VolumeRuntime _volumeRuntime;
        private string _rootPath;
        private string _currentPath;

        public UserControlCloudView()
        {
            _listViewFiles.Columns.Add("Name", 260);
            _listViewFiles.Columns.Add("State", 90);
            _listViewFiles.Columns.Add("Health", 90);
            _listViewFiles.Columns.Add("Progress", 70);
            _listViewFiles.ItemActivate += listViewFiles_ItemActivate;
            Controls.Add(_listViewFiles);
            Controls.Add(_labelPath);
        }

        /// <summary>
        /// The root path may end with a directory separator. The view starts at the root.
        /// </summary>
        public void InitializeVolume(VolumeRuntime volumeRuntime, string rootPath)
        {
            _volumeRuntime = volumeRuntime;
            _rootPath = rootPath.TrimEnd(Path.DirectorySeparatorChar);
            _currentPath = _rootPath;

            _volumeRuntime.FileSystem.NodeChangeEvents.Event += NodeChangeEvents_Event;
            _volumeRuntime.CommitProcessor.CommitEvent.Event += Reload_Event;
            _volumeRuntime.RevisionChanged.Event += Reload_Event;

            Reload();
        }

        /// <summary>
        /// Detaches from the runtime. Calling it again does nothing.
        /// </summary>
        public void Uninitialize()
        {
            if (_volumeRuntime == null)
                return;

            _volumeRuntime.FileSystem.NodeChangeEvents.Event -= NodeChangeEvents_Event;
            _volumeRuntime.CommitProcessor.CommitEvent.Event -= Reload_Event;
            _volumeRuntime.RevisionChanged.Event -= Reload_Event;
            _volumeRuntime = null;
        }

        /// <summary>
        /// Commits the volume as the command line commit does: the current revision is the
        /// parent, and only a successful commit becomes the current revision. A commit already
        /// running is left alone.
        /// </summary>
        public void CommitChanges()
        {
            var volumeRuntime = _volumeRuntime;
            if (volumeRuntime.CommitProcessor.IsBusy)
                return;

            var commit = new CommitInfo(volumeRuntime.VolumeId, volumeRuntime.Config.VolumeName, volumeRuntime.Config.CurrentRevisionOID, null);

            Action<EventArgs> handler = null;
            handler = x =>
                          {
                              volumeRuntime.CommitProcessor.CommitEvent.Event -= handler;
                              var result = (CommitProcessor.CommitStopEventArgs)x;
                              if (result.Success)
                              {
                                  volumeRuntime.SetRevision(result.CommitOID);
                              }
                          };
            volumeRuntime.CommitProcessor.CommitEvent.Event += handler;
            volumeRuntime.CommitProcessor.Commit(volumeRuntime.FileSystemRootPath, commit);
        }

        /// <summary>
        /// Retrieves the selected files and folders into this folder. With nothing selected the
        /// whole folder is retrieved. The export workers report progress through node changes.
        /// </summary>
        public void ExportSelected()
        {
            var exportProcessor = _volumeRuntime.ExportProcessor;
            var nodeInfos = new List<FileSystemNodeInfoBase>();
            foreach (ListViewItem item in _listViewFiles.SelectedItems)
            {
                if (item.Tag != null)
                    nodeInfos.Add((FileSystemNodeInfoBase)item.Tag);
            }

            if (nodeInfos.Count == 0)
            {
                var dirNodeInfo = GetCurrentDirectoryNodeInfo();
                if (dirNodeInfo != null)
                    exportProcessor.PrepareExport(dirNodeInfo, _currentPath);
                return;
            }

            foreach (var nodeInfo in nodeInfos)
            {
                var path = Path.Combine(_currentPath, nodeInfo.Name);
                if (nodeInfo is FileNodeInfo)
                    exportProcessor.PrepareExport((FileNodeInfo)nodeInfo, path, true);
                else if (!string.IsNullOrEmpty(nodeInfo.ObjectId))
                    exportProcessor.PrepareExport((DirectoryNodeInfo)nodeInfo, path);
            }
        }

        /// <summary>
        /// Copies the files into the folder shown, replacing files of the same name. They show as
        /// added until the next commit.
        /// </summary>
        public void AddFilesToCurrentDirectory(string[] files)
        {
            foreach (var file in files)
            {
                if (File.Exists(file))
                    File.Copy(file, Path.Combine(_currentPath, Path.GetFileName(file)), true);
            }

            Reload();
        }

        private DirectoryNodeInfo GetCurrentDirectoryNodeInfo()
        {
            return _volumeRuntime.FileSystem.GetDirectoryNodeInfoFromPath(_rootPath, _currentPath);
        }

        /// <summary>
        /// A folder that was never committed has no node yet; FindFiles then lists the disk alone.
        /// </summary>
        private void Reload()
        {
            if (_volumeRuntime == null)
                return;

            List<FileNodeInfo> files;
            List<DirectoryNodeInfo> dirs;
            _volumeRuntime.FileSystem.FindFiles(GetCurrentDirectoryNodeInfo(), _currentPath, true, out files, out dirs);

            _labelPath.Text = VolumeUtil.GetRelativeVolumePath(_rootPath, _currentPath);
            _listViewFiles.BeginUpdate();
            _listViewFiles.Items.Clear();
            if (_currentPath != _rootPath)
                _listViewFiles.Items.Add(PARENT_FOLDER);
            foreach (var dir in dirs)
                _listViewFiles.Items.Add(CreateItem(dir));
            foreach (var file in files)
                _listViewFiles.Items.Add(CreateItem(file));
            _listViewFiles.EndUpdate();
        }

        private static ListViewItem CreateItem(FileSystemNodeInfoBase nodeInfo)
        {
            var item = new ListViewItem(new[] { GetItemName(nodeInfo), "", "", "" });
            UpdateItem(item, nodeInfo);
            return item;
        }

        private static string GetItemName(FileSystemNodeInfoBase nodeInfo)
        {
            return nodeInfo is DirectoryNodeInfo ? nodeInfo.Name + Path.DirectorySeparatorChar : nodeInfo.Name;
        }

        private static void UpdateItem(ListViewItem item, FileSystemNodeInfoBase nodeInfo)
        {
            item.Tag = nodeInfo;
            item.SubItems[1].Text = nodeInfo.LocalState.ToString();
            item.SubItems[2].Text = nodeInfo.CloudHealth.ToString();
            item.SubItems[3].Text = nodeInfo.IsCommitting || nodeInfo.IsRetrieving ? nodeInfo.Progress.ToString("P0") : "";
        }

        /// <summary>
        /// Only changes inside the folder shown matter. An unknown name is a new item.
        /// </summary>
        private void OnNodeChanged(FileSystemNodeInfoBase nodeInfo)
        {
            var name = GetItemName(nodeInfo);
            foreach (ListViewItem item in _listViewFiles.Items)
            {
                if (item.Text == name)
                {
                    UpdateItem(item, nodeInfo);
                    return;
                }
            }

            _listViewFiles.Items.Add(CreateItem(nodeInfo));
        }

        private void NodeChangeEvents_Event(EventArgs obj)
        {
            var e = (NodeInfoChangeEventArgs)obj;
            if (e.NodeInfo == null || Path.GetDirectoryName(e.Path.TrimEnd(Path.DirectorySeparatorChar)) != _currentPath)
                return;

            ThreadUtil.InvokeControlAction(this, x => x.OnNodeChanged(e.NodeInfo));
        }

        private void Reload_Event(EventArgs obj)
        {
            ThreadUtil.InvokeControlAction(this, x => x.Reload());
        }

        private void listViewFiles_ItemActivate(object sender, EventArgs e)
        {
            if (_listViewFiles.SelectedItems.Count == 0)
                return;

            var item = _listViewFiles.SelectedItems[0];
            if (item.Text == PARENT_FOLDER)
                _currentPath = Path.GetDirectoryName(_currentPath);
            else if (item.Tag is DirectoryNodeInfo)
                _currentPath = Path.Combine(_currentPath, ((DirectoryNodeInfo)item.Tag).Name);
            else
                return;

            Reload();
        }
    }
}
