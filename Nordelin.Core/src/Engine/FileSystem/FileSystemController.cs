/*
 * Builds the display state of files and directories by combining index records from the
 * serializer, per-atom cloud inventory from the atom repository, pending work in the commit and
 * export queues, and what is present on the local disk, then reports each result through
 * NodeChangeEvents. The OnNodeChangeEvent overloads either load indexed info by object id or build
 * "Added" info from the disk entry at the request path. Indexed info is then refreshed: the export
 * queue is checked first, then the commit queue, and cloud health and local state are recomputed
 * only when neither is active. SyncToRevision rebuilds the index from a commit tree inside a batch
 * transaction. MoveNode writes a renamed copy as Moved before marking the original Deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nordelin.Core.Adapters;
using Nordelin.Core.Engine.AtomRepository;
using Nordelin.Core.Engine.FileSystem.Models;
using Nordelin.Core.Engine.ObjectStore;
using Nordelin.Core.Engine.ObjectStore.Models;
using Nordelin.Core.Engine.Processors;
using Nordelin.Core.Engine.Processors.Models;
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.FileSystem
{
    /// <summary>
    /// Holds no state of its own beyond the injected collaborators and the event, so every result
    /// is recomputed from the serializer, queues and disk on each call.
    /// </summary>
    public class FileSystemController
    {
        private readonly AtomRepositoryController _atomRepository;
        /// <summary>
        /// Queried by path and by object id to tell whether a node is being committed and how far
        /// along it is.
        /// </summary>
        private readonly CloudActionQueue<CommitRequest> _commitQueue;
        /// <summary>
        /// Queried by path only, to tell whether a node is being retrieved to disk.
        /// </summary>
        private readonly CloudActionQueue<ExportRequest> _exportQueue;
        private readonly IObjectStore _objectStore;

        /// <summary>
        /// Index of node infos keyed by object id and by parent id plus name; every lookup and
        /// update in this class goes through it.
        /// </summary>
        private readonly FileSystemNodeSerializer _serializer;
        /// <summary>
        /// Raised with the node info and its local path at the end of every change path, including
        /// refreshes, moves and local deletes.
        /// </summary>
        public readonly AsyncEvent NodeChangeEvents = new AsyncEvent();

        public FileSystemController(IObjectStore objectStore, AtomRepositoryController atomRepository, FileSystemNodeSerializer fileSystemNodeSerializer, CloudActionQueue<CommitRequest> commitQueue, CloudActionQueue<ExportRequest> exportQueue)
        {
            _objectStore = objectStore;
            _atomRepository = atomRepository;
            _serializer = fileSystemNodeSerializer;
            _commitQueue = commitQueue;
            _exportQueue = exportQueue;
        }

        /// <summary>
        /// Sync requests only refresh nodes already in the index; an unknown object id raises
        /// nothing, unlike the commit and export overloads below.
        /// </summary>
        public void OnNodeChangeEvent(SyncRequest request)
        {
            var info = !request.IsDirectory ? GetFileNodeInfo(request.ObjectId) : (FileSystemNodeInfoBase) GetDirectoryNodeInfo(request.ObjectId);
            if(info==null)return;
            OnNodeChangeEvent(info, request.Path);
        }

        /// <summary>
        /// When the object id is not indexed yet, info is built from the file or directory at
        /// request.Path under request.ParentId and raised as Added without a cloud-action refresh.
        /// </summary>
        public void OnNodeChangeEvent(CommitRequest request)
        {
            var info = !request.IsDirectory ? GetFileNodeInfo(request.ObjectId) : (FileSystemNodeInfoBase) GetDirectoryNodeInfo(request.ObjectId);
            if (null != info) { OnNodeChangeEvent(info, request.Path); return;}
            info = !request.IsDirectory ? CreateAddedFileNodeInfo(new FileInfo(request.Path), request.ParentId) : (FileSystemNodeInfoBase) CreateAddedDirNodeInfo(new DirectoryInfo(request.Path), request.ParentId);
            NodeChangeEvents.OnEvent(new NodeInfoChangeEventArgs(info, request.Path));
        }

        /// <summary>
        /// Same fallback as the commit overload; the Added info still takes IsCommitting and
        /// progress from the commit queue, not the export queue.
        /// </summary>
        public void OnNodeChangeEvent(ExportRequest request)
        {
            var info = !request.IsDirectory ? GetFileNodeInfo(request.ObjectId) : (FileSystemNodeInfoBase) GetDirectoryNodeInfo(request.ObjectId);
            if (null != info) { OnNodeChangeEvent(info, request.Path); return;}
            info = !request.IsDirectory ? CreateAddedFileNodeInfo(new FileInfo(request.Path), request.ParentId) : (FileSystemNodeInfoBase) CreateAddedDirNodeInfo(new DirectoryInfo(request.Path), request.ParentId);
            NodeChangeEvents.OnEvent(new NodeInfoChangeEventArgs(info, request.Path));
        }

        /// <summary>
        /// Reports a file found on disk that has no index record, so it is always raised as Added.
        /// </summary>
        public void OnNodeChangeEvent(FileInfo fileInfo, string parentId)
        {
            var fileNodeInfo = CreateAddedFileNodeInfo(fileInfo, parentId);
            NodeChangeEvents.OnEvent(new NodeInfoChangeEventArgs(fileNodeInfo, fileInfo.FullName));
        }

        /// <summary>
        /// If the object id is not indexed, null reaches the base overload, neither type branch
        /// runs, and the event carries null info.
        /// </summary>
        public void OnNodeChangeEvent(FileNode fileNode, string path)
        {
            OnNodeChangeEvent(GetFileNodeInfo(fileNode.ObjectId), path);
        }

        /// <summary>
        /// The file must be indexed, because the refresh dereferences the looked-up info. Progress
        /// from the queues is overwritten by current/total, computed in double, e.g. 3 of 4 gives
        /// 0.75; a total of 0 yields Infinity or NaN rather than an exception.
        /// </summary>
        public void OnNodeChangeEvent(FileNode fileNode, string path, int current, int total)
        {
            var info = GetFileNodeInfo(fileNode.ObjectId);
            DetermineFileCloudActions(info, path);
            info.Progress = ((double)current/total);
            NodeChangeEvents.OnEvent(new NodeInfoChangeEventArgs(info, path));
        }

        public void OnNodeChangeEvent(DirectoryNode directoryNode, string path)
        {
            OnNodeChangeEvent(GetDirectoryNodeInfo(directoryNode.ObjectId), path);
        }

        /// <summary>
        /// Dispatches on the runtime type; any other subclass is raised unchanged without a
        /// refresh.
        /// </summary>
        public void OnNodeChangeEvent(FileSystemNodeInfoBase info, string path)
        {
            if (info is FileNodeInfo) DetermineFileCloudActions(info as FileNodeInfo, path);
            else if (info is DirectoryNodeInfo) DetermineDirCloudActions(info as DirectoryNodeInfo, path);
            NodeChangeEvents.OnEvent(new NodeInfoChangeEventArgs(info, path));
        }

        public DirectoryNodeInfo GetRootDirectoryNodeInfo()
        {
            // The root is stored as a child of the Guid.Empty string id whose name is the
            // directory separator, so path walks start from this lookup.
            return GetDirectoryNodeInfo(Guid.Empty.ToString(), Path.DirectorySeparatorChar.ToString());
        }

        /// <summary>
        /// Builds index info from a directory graph node with defaults of Cloud and Unavailable;
        /// callers overwrite CloudHealth, and LocalState is later refreshed from disk.
        /// </summary>
        private static DirectoryNodeInfo CreateDirectoryNodeInfo(string parentOID, DirectoryNode dirNode)
        {
            return new DirectoryNodeInfo
            {
                ParentId = parentOID,
                ObjectId = dirNode.ObjectId,
                Name = dirNode.Name,
                LastWriteTime = dirNode.LastWriteTime,
                LocalState = FileNodeLocalState.Cloud,
                CloudHealth = FileNodeCloudHealth.Unavailable
            };
        }

        /// <summary>
        /// Same as the directory version, but it also keeps the FileNode, whose catalog is needed
        /// to compute file health.
        /// </summary>
        private static FileNodeInfo CreateFileNodeInfo(string parentOID, FileNode fileNode)
        {
            return new FileNodeInfo
            {
                ParentId = parentOID,
                ObjectId = fileNode.ObjectId,
                Name = fileNode.FileName,
                LastWriteTime = fileNode.LastWriteTime,
                FileNode = fileNode,
                LocalState = FileNodeLocalState.Cloud,
                CloudHealth = FileNodeCloudHealth.Unavailable
            };
        }

        /// <summary>
        /// Sums the persisted and replicated copy counts over all atoms in the file's catalog; any
        /// atom with no copy at all makes the file Unavailable at once. Because totals are compared
        /// with the atom count, 2 atoms with (1 persisted, 0 replicas) each give SyncRequired when
        /// Tier2 is connected and Available otherwise. An empty catalog passes every check and is
        /// Available.
        /// </summary>
        private FileNodeCloudHealth DetermineNodeCloudHealth(FileNodeInfo fileNodeInfo)
        {
            if(fileNodeInfo.FileNode == null) return FileNodeCloudHealth.Unavailable;
            var persistInventory = 0; var replicationInventory = 0;
            foreach (var atom in fileNodeInfo.FileNode.Catalog.Atoms)
            {
                int persistCount, replicaCount;
                _atomRepository.GetAtomCloudInventory(atom.AtomId, out persistCount, out replicaCount);
                if ((persistCount + replicaCount) == 0) return FileNodeCloudHealth.Unavailable;
                persistInventory += persistCount;
                replicationInventory += replicaCount;
            }
            if (_atomRepository.MaxConnectedTier == StorageTier.Tier2)
            {
                if (replicationInventory < fileNodeInfo.FileNode.Catalog.Atoms.Length)
                {
                    if (persistInventory < fileNodeInfo.FileNode.Catalog.Atoms.Length)
                        return FileNodeCloudHealth.Unavailable;
                    return FileNodeCloudHealth.SyncRequired;
                }
                return FileNodeCloudHealth.Available;
            }
            if (persistInventory < fileNodeInfo.FileNode.Catalog.Atoms.Length) return FileNodeCloudHealth.Unavailable;
            return FileNodeCloudHealth.Available;
        }

        /// <summary>
        /// A directory's own object id is used as the atom id, so its health reflects the inventory
        /// of its directory node alone, not of its children.
        /// </summary>
        private FileNodeCloudHealth DetermineNodeCloudHealth(DirectoryNodeInfo dirNodeInfo)
        {
            int persistCount, replicaCount;
            _atomRepository.GetAtomCloudInventory(dirNodeInfo.ObjectId, out persistCount, out replicaCount);
            if (persistCount + replicaCount == 0) return FileNodeCloudHealth.Unavailable;

            if (_atomRepository.MaxConnectedTier == StorageTier.Tier2)
            {
                // On Tier2 a replica makes it Available; with no replica, a persisted copy only
                // gives SyncRequired.
                if (replicaCount <= 0)
                    if (persistCount > 0) return FileNodeCloudHealth.SyncRequired;
                    else return FileNodeCloudHealth.Unavailable;
                return FileNodeCloudHealth.Available;
            }
            return persistCount <= 0 ? FileNodeCloudHealth.Unavailable : FileNodeCloudHealth.Available;
        }

        /// <summary>
        /// Deleted and Moved are kept as they are. A missing directory becomes Deleted if it was
        /// Added and Cloud otherwise. A present directory turns Cloud into Unmodified, and
        /// directories are never marked Modified here.
        /// </summary>
        private static FileNodeLocalState DetermineNodeLocalState(DirectoryNodeInfo info, string path)
        {
            if (info == null) return FileNodeLocalState.Added;
            if (info.LocalState == FileNodeLocalState.Deleted || info.LocalState == FileNodeLocalState.Moved) return info.LocalState;
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return info.LocalState==FileNodeLocalState.Added?FileNodeLocalState.Deleted:FileNodeLocalState.Cloud;
            
            if(info.LocalState == FileNodeLocalState.Added) return info.LocalState;
            return info.LocalState == FileNodeLocalState.Cloud ? FileNodeLocalState.Unmodified : info.LocalState;
        }

        /// <summary>
        /// Follows the directory rules, except that a present, non-Added file is Modified or
        /// Unmodified according to its write time.
        /// </summary>
        private static FileNodeLocalState DetermineNodeLocalState(FileNodeInfo info, string path)
        {
            if (info == null) return FileNodeLocalState.Added;
            if (info.LocalState == FileNodeLocalState.Deleted || info.LocalState == FileNodeLocalState.Moved) return info.LocalState;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return info.LocalState==FileNodeLocalState.Added?FileNodeLocalState.Deleted:FileNodeLocalState.Cloud;
            
            if(info.LocalState == FileNodeLocalState.Added) return info.LocalState;
            return !IsFileModified(path, info)?FileNodeLocalState.Unmodified:FileNodeLocalState.Modified;
        }

        /// <summary>
        /// Order matters: while a retrieval or commit is active the method returns early, leaving
        /// the earlier health and local state untouched, and Progress shows that operation's
        /// progress.
        /// </summary>
        private void DetermineDirCloudActions(DirectoryNodeInfo info, string path)
        {
            double progress;
            info.IsRetrieving = IsRetrieving(path, out progress);
            info.Progress = progress;
            if (info.IsRetrieving) return;

            info.IsCommitting = IsCommitting(info.ObjectId, path, out progress);
            info.Progress = progress;
            if (info.IsCommitting) return;

            info.CloudHealth = DetermineNodeCloudHealth(info);
            info.LocalState = DetermineNodeLocalState(info, path);
        }

        /// <summary>
        /// Added nodes have an empty ObjectId, so only the commit queue's path lookup can apply;
        /// the empty id also makes UpdateNode ignore them.
        /// </summary>
        private DirectoryNodeInfo CreateAddedDirNodeInfo(DirectoryInfo dirInfo, string parentId)
        {
            double progress;
            return new DirectoryNodeInfo
            {
                ParentId = parentId,
                ObjectId = string.Empty,
                Name = dirInfo.Name,
                LastWriteTime = dirInfo.LastWriteTimeUtc,
                LocalState = FileNodeLocalState.Added,
                CloudHealth = FileNodeCloudHealth.Unavailable,
                IsCommitting = IsCommitting(dirInfo.FullName, out progress),
                Progress = progress
            };
        }

        /// <summary>
        /// Same order and early returns as DetermineDirCloudActions.
        /// </summary>
        private void DetermineFileCloudActions(FileNodeInfo info, string path)
        {
            double progress;
            info.IsRetrieving = IsRetrieving(path, out progress);
            info.Progress = progress;
            if (info.IsRetrieving) return;

            info.IsCommitting = IsCommitting(info.ObjectId, path, out progress);
            info.Progress = progress;
            if (info.IsCommitting) return;

            if (!info.IsCommitting && !info.IsRetrieving) info.CloudHealth = DetermineNodeCloudHealth(info);
            info.LocalState = DetermineNodeLocalState(info, path);
        }

        /// <summary>
        /// FileNode stays null, so health stays Unavailable and GetNodeHistory returns an empty
        /// list for such info.
        /// </summary>
        private FileNodeInfo CreateAddedFileNodeInfo(FileInfo fileInfo, string parentId)
        {
            double progress;
            return new FileNodeInfo
            {
                ParentId = parentId,
                ObjectId = string.Empty,
                Name = fileInfo.Name,
                LastWriteTime = fileInfo.LastWriteTimeUtc,
                FileNode = null,
                LocalState = FileNodeLocalState.Added,
                CloudHealth = FileNodeCloudHealth.Unavailable,
                IsCommitting = IsCommitting(fileInfo.FullName, out progress),
                Progress = progress
            };
        }

        /// <summary>
        /// Resolves the containing directory by walking from the root, then looks up the file by
        /// name under that directory's object id; null if any step is not indexed.
        /// </summary>
        public FileNodeInfo GetFileNodeInfoFromPath(string rootPath, string filePath)
        {
            if (!filePath.StartsWith(rootPath)) return null;
            var pathInfo = GetDirectoryNodeInfoFromPath(rootPath, Path.GetDirectoryName(filePath));
            if(pathInfo==null) return null;
            var fileName = Path.GetFileName(filePath);
            return GetFileNodeInfo(pathInfo.ObjectId, fileName);
        }

        /// <summary>
        /// The root prefix is removed and the rest split on the separator; index 0 is skipped
        /// because the remainder starts with a separator, e.g. root "C:\data" and path
        /// "C:\data\a\b" give "", "a", "b", walking root, a, b. An empty segment ends the walk
        /// early, and a missing segment returns null.
        /// </summary>
        public DirectoryNodeInfo GetDirectoryNodeInfoFromPath(string rootPath, string path)
        {
            if (!path.StartsWith(rootPath)) return null;
            var dirInfo = GetRootDirectoryNodeInfo();
            if(dirInfo==null) return null;
            var nodes = path.Replace(rootPath, string.Empty).Split(new[] { Path.DirectorySeparatorChar });
            for( var i = 1; i < nodes.Length; i++ )
            {
                if (string.IsNullOrEmpty(nodes[i])) break;
                dirInfo = GetDirectoryNodeInfo(dirInfo.ObjectId, nodes[i]);
                if (dirInfo == null) break;
            }
            return dirInfo;
        }

        /// <summary>
        /// Only the UTC last write time is compared against the indexed value; size and content are
        /// not checked.
        /// </summary>
        public static bool IsFileModified(string srcFilePath, FileNodeInfo existingFileNode)
        {
            var srcFileInfo = new FileInfo(srcFilePath);
            return srcFileInfo.LastWriteTimeUtc != existingFileNode.LastWriteTime;
        }

        /// <summary>
        /// Merges indexed children of dirNodeInfo with the entries on disk at path and always
        /// returns 0. With null dirNodeInfo every disk entry comes back as Added with an empty
        /// parent id. With an empty path, the indexed lists are returned without a refresh.
        /// </summary>
        public int FindFiles(DirectoryNodeInfo dirNodeInfo, string path, bool ignoreDeleted, out List<FileNodeInfo> fileList, out List<DirectoryNodeInfo> subDirList)
        {
            Dictionary<string, FileNodeInfo> fileCollection;
            Dictionary<string, DirectoryNodeInfo> subDirCollection;
            string parentId;
            if (dirNodeInfo != null)
            {
                _serializer.GetDirectoryNodeChildren(dirNodeInfo.ObjectId, ignoreDeleted, out fileList, out fileCollection, out subDirList, out subDirCollection);
                parentId = dirNodeInfo.ObjectId;
            }
            else
            {
                fileList = new List<FileNodeInfo>();
                fileCollection = new Dictionary<string, FileNodeInfo>();
                subDirList = new List<DirectoryNodeInfo>();
                subDirCollection = new Dictionary<string, DirectoryNodeInfo>();
                parentId = string.Empty;
            }
            if (string.IsNullOrEmpty(path)) return 0;

            var di = new DirectoryInfo(path);
            if (di.Exists)
            {
                // get directories
                var dirInfoArray = di.GetDirectories();
                for (var i = 0; i < dirInfoArray.Length; i++)
                {
                    // Hidden directories are skipped; files are not filtered by attributes.
                    if ((dirInfoArray[i].Attributes & FileAttributes.Hidden) == FileAttributes.Hidden) continue;
                    DirectoryNodeInfo subDirInfo;
                    // A name match refreshes the indexed info in place and removes it from the
                    // dictionary, so only indexed entries not seen on disk remain after the scan.
                    if (subDirCollection.ContainsKey(dirInfoArray[i].Name))
                    {
                        subDirInfo = subDirCollection[dirInfoArray[i].Name];
                        DetermineDirCloudActions(subDirInfo, dirInfoArray[i].FullName);
                        subDirCollection.Remove(dirInfoArray[i].Name);
                    }
                    else
                    {
                        // Disk entries with no index record are appended as Added info under this
                        // directory's id.
                        subDirInfo = CreateAddedDirNodeInfo(dirInfoArray[i], parentId);
                        subDirList.Add(subDirInfo);
                    }
                }

                var fileInfoArray = di.GetFiles();
                // get files
                for (var i = 0; i < fileInfoArray.Length; i++)
                {
                    FileNodeInfo fileInfo;
                    if (fileCollection.ContainsKey(fileInfoArray[i].Name))
                    {
                        fileInfo = fileCollection[fileInfoArray[i].Name];
                        DetermineFileCloudActions(fileInfo, fileInfoArray[i].FullName);
                        fileCollection.Remove(fileInfoArray[i].Name);
                    }
                    else
                    {
                        fileInfo = CreateAddedFileNodeInfo(fileInfoArray[i], parentId);
                        fileList.Add(fileInfo);
                    }
                }
            }

            // Leftover entries are refreshed against a path that was not found in the listing, so
            // their local state becomes Cloud, or Deleted if they were Added.
            foreach (var subDirInfo in subDirCollection.Values) DetermineDirCloudActions(subDirInfo, Path.Combine(path, subDirInfo.Name));
            foreach (var fileInfo in fileCollection.Values) DetermineFileCloudActions(fileInfo, Path.Combine(path, fileInfo.Name));
            return 0;
        }

        /// <summary>
        /// Used for Added nodes that have no object id yet.
        /// </summary>
        private bool IsCommitting(string path, out double progress)
        {
            return _commitQueue.IsQueuedByPath(path, out progress);
        }

        private bool IsCommitting(string objectId, string path, out double progress)
        {
            // When the path check succeeds its progress is kept; otherwise the object-id check
            // runs and its progress replaces it.
            return _commitQueue.IsQueuedByPath(path, out progress) || _commitQueue.IsQueuedByObjectId(objectId, out progress);
        }

        private bool IsRetrieving(string filePath, out double progress)
        {
            return _exportQueue.IsPendingByPath(filePath, out progress);
        }

        public DirectoryNodeInfo GetDirectoryNodeInfo(string parentId, string dirName)
        {
            return _serializer.GetDirectoryNodeInfo(parentId, dirName);
        }

        public DirectoryNodeInfo GetDirectoryNodeInfo(string objectId)
        {
            return _serializer.GetDirectoryNodeInfo(objectId);
        }

        private FileNodeInfo GetFileNodeInfo(string objectId)
        {
            return _serializer.GetFileNodeInfo(objectId);
        }

        public FileNodeInfo GetFileNodeInfo(string parentId, string fileName)
        {
            return _serializer.GetFileNodeInfo(parentId, fileName);
        }

        private void UpdateNode(FileSystemNodeInfoBase info, string path)
        {
            // Nodes without an object id are neither persisted nor reported.
            if (string.IsNullOrEmpty(info.ObjectId))
            {
                return;
            }
            _serializer.UpdateNode(info);
            OnNodeChangeEvent(info, path);
        }

        /// <summary>
        /// The state is set on the passed instance even when UpdateNode skips it, so an Added node
        /// becomes Deleted in memory only. Returns 0.
        /// </summary>
        public int DeleteNode(FileSystemNodeInfoBase nodeInfoBase, string path)
        {
            nodeInfoBase.LocalState = FileNodeLocalState.Deleted;
            UpdateNode(nodeInfoBase, path);
            return 0;
        }

        /// <summary>
        /// Unless replace is set, fails with -1 when a file named newName already exists under the
        /// same parent. On success it indexes and stores a renamed copy marked Moved, raises it at
        /// the new path, then marks the original Deleted and raises it at the old path, returning
        /// 0.
        /// </summary>
        public int MoveNode(FileSystemNodeInfoBase info, string path, string newName, bool replace)
        {
            if (!replace)
            {
                var check = GetFileNodeInfo(info.ParentId, newName);
                if (check != null) return -1;
            }

            if (info is FileNodeInfo)
            {
                var fileInfo = info as FileNodeInfo;
                // A file must carry its FileNode; the copy keeps its ParentId, size, times and
                // catalog, so health is computed over the same atoms.
                var fileNode = ObjectFactory.CreateFileNode(fileInfo.FileNode.ParentId, newName, 
                    fileInfo.FileNode.FileSize, fileInfo.FileNode.LastAccessTime, fileInfo.FileNode.LastWriteTime, 
                    fileInfo.FileNode.CreationTime, fileInfo.FileNode.Catalog);
                var newFileNodeInfo = CreateFileNodeInfo(fileInfo.ParentId, fileNode);
                newFileNodeInfo.CloudHealth = DetermineNodeCloudHealth(newFileNodeInfo);
                newFileNodeInfo.LocalState = FileNodeLocalState.Moved;
                _serializer.UpdateNode(newFileNodeInfo);
                _objectStore.WriteNode(fileNode, StorageTier.Tier1);
                // The new path swaps only the last component, e.g. "C:\data\a.txt" renamed to
                // "b.txt" gives "C:\data\b.txt".
                OnNodeChangeEvent(newFileNodeInfo, Path.Combine(Path.GetDirectoryName(path), newName));
            }
            else if (info is DirectoryNodeInfo)
            {
                List<DirectoryNodeInfo> subDirList;
                List<FileNodeInfo> fileList;
                Dictionary<string, FileNodeInfo> fileCollection;
                Dictionary<string, DirectoryNodeInfo> dirCollection;
                // Deleted children are included, so the new directory node lists every indexed
                // child.
                _serializer.GetDirectoryNodeChildren(info.ObjectId, false, out fileList, out fileCollection, out subDirList, out dirCollection);
                var timeStamp = DateTime.UtcNow;
                var children = new List<string>();
                var subDirectories = new List<string>();
                foreach (var f in fileList) children.Add(f.ObjectId);
                foreach (var dir in subDirList) subDirectories.Add(dir.ObjectId);
                // All three timestamps of the new directory are the current UTC time rather than
                // the original ones.
                var dirNode = ObjectFactory.CreateDirectoryNode(newName, children, subDirectories,
                                                              timeStamp, timeStamp, timeStamp);
                var newDirInfo = CreateDirectoryNodeInfo(info.ParentId, dirNode);
                newDirInfo.CloudHealth = DetermineNodeCloudHealth(newDirInfo);
                newDirInfo.LocalState = FileNodeLocalState.Moved;
                _serializer.UpdateNode(newDirInfo);
                // Runs after the new directory is indexed, so the children move under an id
                // already in the index.
                _serializer.MoveChildren(info.ObjectId, newDirInfo.ObjectId);
                _objectStore.WriteNode(dirNode, StorageTier.Tier1);
                OnNodeChangeEvent(newDirInfo, Path.Combine(Path.GetDirectoryName(path), newName));
            }
            DeleteNode(info, path);
            return 0;
        }

        public void SyncToRevision(string commitOID)
        {
            // An empty or null commit id throws before any batch is started.
            if (string.IsNullOrEmpty(commitOID)) throw new ArgumentNullException();
            _serializer.BeginBatchTransaction();
            try
            {
                // Everything from Initialize to EndBatchTransaction runs inside the try, so a
                // failure in any step, including committing the batch, rolls back and rethrows.
                _serializer.Initialize();
                var rootDirOID = _objectStore.LoadCommitNode(commitOID).RootDirectoryOID;
                _objectStore.EnumerateObjectTree(rootDirOID, SyncGraphNodeCallback);
                _serializer.EndBatchTransaction();
            }
            catch (Exception)
            {
                _serializer.RollbackBatchTransaction();
                throw;
            }
        }

        /// <summary>
        /// Index records get computed health and keep the default Cloud local state; node types
        /// other than directory and file are skipped. Returns true in every case, null nodes
        /// included.
        /// </summary>
        private bool SyncGraphNodeCallback(string parentOID, string objectId, string path, GraphNode node)
        {
            if (node == null) return true;
            if (node is DirectoryNode)
            {
                var dirInfo = CreateDirectoryNodeInfo(parentOID, (DirectoryNode)node);
                dirInfo.CloudHealth = DetermineNodeCloudHealth(dirInfo);
                _serializer.UpdateDirectoryNode(dirInfo);
            }
            else if (node is FileNode)
            {
                var fileInfo = CreateFileNodeInfo(parentOID, (FileNode)node);
                fileInfo.CloudHealth = DetermineNodeCloudHealth(fileInfo);
                _serializer.UpdateFileNode(fileInfo);
            }
            return true;
        }

        /// <summary>
        /// Returns the current version first and then follows FileNode.ParentId links through
        /// earlier versions. For A, B, C where C has no ParentId the list is A, B, C and the result
        /// is true; if B does not exist in the atom repository the list is only A and the result is
        /// false. A failed load ends the walk but still returns true.
        /// </summary>
        public bool GetNodeHistory(FileNodeInfo fileNodeInfo, out List<NodeHistoryDescription> result)
        {
            result = new List<NodeHistoryDescription>();
            if (fileNodeInfo.FileNode == null) return true;
            var isComplete = true;
            result.Add(new NodeHistoryDescription(fileNodeInfo.ObjectId, fileNodeInfo.FileNode.LastWriteTime));
            var oid = fileNodeInfo.FileNode.ParentId;
            while (!string.IsNullOrEmpty(oid))
            {
                if (!_atomRepository.ObjectExists(oid))
                {
                    isComplete = false;
                    break;
                }
                var fileNode = _objectStore.LoadFileNode(oid);
                if (fileNode == null) break;
                result.Add(new NodeHistoryDescription(fileNode.ObjectId, fileNode.LastWriteTime));
                oid = fileNode.ParentId;
            }
            return isComplete;
        }

        /// <summary>
        /// Infos of any other type are ignored.
        /// </summary>
        public void DeleteLocalNode(FileSystemNodeInfoBase info, string path)
        {
            if (info is FileNodeInfo) DeleteLocalFile(info as FileNodeInfo, path);
            else if (info is DirectoryNodeInfo) DeleteLocalDirectory(info as DirectoryNodeInfo, path);
        }

        /// <summary>
        /// After the file is gone from disk, the refresh gives Cloud, or Deleted for Added info,
        /// unless Deleted or Moved is already set or a queue operation is active.
        /// </summary>
        private void DeleteLocalFile(FileNodeInfo info, string path)
        {
            FileUtil.SafeFileDelete(path);
            OnNodeChangeEvent(info, path);
        }

        private void DeleteLocalDirectory(DirectoryNodeInfo info, string path)
        {
            // The recursive delete removes the directory's contents with it; only the directory's
            // own info is refreshed and raised, not its children's.
            FileUtil.SafeDirectoryDelete(path, true);
            OnNodeChangeEvent(info, path);
        }
    }
}
