/*
 * Commits local file system changes as a new revision in three phases. PrepareCommit walks the
 * cached directory tree and queues a CommitRequest for each changed file and directory. Meanwhile
 * the worker threads started by Start take requests from the shared CommitQueue, upload each
 * file's blocks as atoms and write a FileNode. CommitInternal then waits for every queued request
 * to complete, builds DirectoryNodes bottom-up in CreateNewCommitTree, writes a CommitNode and
 * syncs the cache to it. All queue access goes through _queueLock with Monitor wait and pulse, and
 * the volatile flags let shutdown, cancellation or a single failure stop the walks and the block
 * uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Nordelin.Core.Adapters;
using Nordelin.Core.Config;
using Nordelin.Core.Engine.AtomRepository;
using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Engine.DataEnvelopes;
using Nordelin.Core.Engine.DataEnvelopes.Models;
using Nordelin.Core.Engine.FileSystem;
using Nordelin.Core.Engine.FileSystem.Models;
using Nordelin.Core.Engine.ObjectStore;
using Nordelin.Core.Engine.ObjectStore.Models;
using Nordelin.Core.Engine.Processors.Models;
using Nordelin.Core.EventLog;
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.Processors
{
    public class CommitProcessor
    {
        private readonly AtomRepositoryController _atomRepository;
        private readonly DataEnvelopeType _dataEnvelopeType;
        private readonly FileSystemController _fileSystemController;
        private readonly IObjectStore _objectStore;
        /// <summary>
        /// Raised from the finally block of CommitInternal with a CommitStopEventArgs describing
        /// the result.
        /// </summary>
        public readonly AsyncEvent CommitEvent = new AsyncEvent();
        /// <summary>
        /// Guards every access to _queue and is the monitor that workers, WaitForCompletion and the
        /// state-changing methods wait on and pulse.
        /// </summary>
        private readonly object _queueLock = new object();
        private readonly CommitQueue _queue;
        private volatile bool _cancelCommit;
        /// <summary>
        /// Set by OnFailure when any one request fails. Like _cancelCommit it stops the rest of the
        /// commit, and both are reset at the start of each commit.
        /// </summary>
        private volatile bool _hasFailure;
        private volatile bool _isCommitting;
        /// <summary>
        /// Only ever set to true, by Shutdown; once set, Consume returns null and each worker loop
        /// ends.
        /// </summary>
        private volatile bool _isShutdown;
        private Thread[] _threads;

        public CommitProcessor(FileSystemController fileSystemController, IObjectStore objectStore,
            AtomRepositoryController atomRepository, DataEnvelopeType dataEnvelopeType, CommitQueue commitQueue)
        {
            _fileSystemController = fileSystemController;
            _objectStore = objectStore;
            _atomRepository = atomRepository;
            _dataEnvelopeType = dataEnvelopeType;
            _queue = commitQueue;
        }

        public bool IsBusy
        {
            get { return _isCommitting; }
        }

        /// <summary>
        /// Checked by both tree walks and by the per-block upload loop; shutdown, cancellation or
        /// failure each make them stop early.
        /// </summary>
        private bool IsStopping
        {
            get { return _isShutdown || _cancelCommit || _hasFailure; }
        }

        /// <summary>
        /// Unlike IsStopping this leaves out shutdown. A worker uses it to tell a null catalog
        /// caused by cancellation from a real upload failure.
        /// </summary>
        private bool IsCommitCanceled
        {
            get { return _cancelCommit || _hasFailure; }
        }

        public bool HasFailure
        {
            get { return _hasFailure; }
        }

        /// <summary>
        /// Each thread runs ProcessRequests and stays alive across commits, blocking in Consume
        /// until requests arrive or Shutdown is called.
        /// </summary>
        public void Start(int workerThreads)
        {
            _threads = new Thread[workerThreads];

            for (int i = 0; i < _threads.Length; i++)
            {
                _threads[i] = new Thread(ProcessRequests);
                _threads[i].Start();
            }
        }

        /// <summary>
        /// The flag is set before the pulse so that workers woken in Consume see it and return
        /// null. Each thread then gets up to 500 ms to finish, and threads still running after that
        /// are left as they are.
        /// </summary>
        public void Shutdown()
        {
            _isShutdown = true;

            lock (_queueLock)
            {
                Monitor.PulseAll(_queueLock);
            }

            foreach (Thread thread in _threads)
            {
                thread.Join(500);
            }
        }

        /// <summary>
        /// Pulsing wakes WaitForCompletion and the workers so they re-check their conditions. The
        /// requests removed by CancelRequests are then reported to the file system controller one
        /// by one, stopping early if shutdown begins.
        /// </summary>
        public void CancelCommit()
        {
            // cancel all processing requests
            _cancelCommit = true;
            lock (_queueLock)
            {
                Monitor.PulseAll(_queueLock);
            }
            List<CommitRequest> requests = _queue.CancelRequests();
            foreach (CommitRequest request in requests)
            {
                if (_isShutdown)
                {
                    break;
                }
                _fileSystemController.OnNodeChangeEvent(request);
            }
        }

        /// <summary>
        /// Clears the queue and both stop flags before walking from the cached root. The return
        /// value is the number of units of work found.
        /// </summary>
        private int PrepareCommit(string path)
        {
            _queue.Initialize();
            _cancelCommit = false;
            _hasFailure = false;
            return PrepareCommitInternal(_fileSystemController.GetRootDirectoryNodeInfo(), path);
        }

        /// <summary>
        /// Iterative post-order walk. A directory with subdirectories is popped twice: first it
        /// pushes itself back with IsBack set and then its live subdirectories on top, so every
        /// child is finished before the parent's second visit. Files are examined and a directory
        /// request is produced only on that second visit (or the only visit, for a leaf), which
        /// gives a changed child time to set Parent.NeedsCommit. Example: root with subdirs a and b
        /// pushes root(back), a, b; then b and a are handled, and root last.
        /// </summary>
        private int PrepareCommitInternal(DirectoryNodeInfo dirNodeInfo, string path)
        {
            int count = 0;
            PrepareCommitStackItem currentStackItem = new PrepareCommitStackItem(dirNodeInfo, path);
            Stack<PrepareCommitStackItem> stack = new Stack<PrepareCommitStackItem>();
            stack.Push(currentStackItem);
            while (stack.Count > 0 && !IsStopping)
            {
                currentStackItem = stack.Pop();

                List<FileNodeInfo> files;
                List<DirectoryNodeInfo> dirs;
                _fileSystemController.FindFiles(currentStackItem.DirNodeInfo, currentStackItem.DestPath, false, out files,
                    out dirs);

                if (dirs.Count > 0 && !currentStackItem.IsBack)
                {
                    currentStackItem.IsBack = true;
                    stack.Push(currentStackItem);

                    for (int i = 0; i < dirs.Count; i++)
                    {
                        // A deleted subdirectory is not descended into and gets no request of its
                        // own. It only counts as work and marks this directory as needing a new
                        // node.
                        if (dirs[i].IsDeleted)
                        {
                            count++;
                            currentStackItem.NeedsCommit = true;
                        }
                        else
                        {
                            stack.Push(new PrepareCommitStackItem(currentStackItem, dirs[i],
                                Path.Combine(currentStackItem.DestPath, dirs[i].Name)));
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < files.Count; i++)
                    {
                        if (files[i].NeedsCommit)
                        {
                            string destPath = Path.Combine(currentStackItem.DestPath, files[i].Name);

                            // A deleted file, or a moved file whose destination is gone or
                            // unchanged, is queued with the final constructor flag set instead of
                            // the directory flag, and no change event is raised for it here.
                            if (files[i].IsDeleted ||
                                (files[i].IsMoved && !File.Exists(destPath)) ||
                                (files[i].IsMoved && !FileSystemController.IsFileModified(destPath, files[i])))
                            {
                                count++;
                                currentStackItem.NeedsCommit = true;
                                Produce(new CommitRequest(destPath, files[i].ParentId, files[i].ObjectId, false, true));
                            }
                            else
                            {
                                CommitRequest request;
                                // For a moved file the request carries the parent id stored in its
                                // existing FileNode, which therefore must be present. For a new or
                                // edited file it carries the prior node's own object id instead.
                                if (files[i].IsMoved)
                                {
                                    if (files[i].FileNode == null)
                                    {
                                        throw new HeliumException("filenode should never be null");
                                    }
                                    string fileNodeParentId = files[i].FileNode.ParentId;
                                    request = new CommitRequest(fileNodeParentId, destPath, files[i].ParentId, files[i].ObjectId,
                                        false);
                                }
                                else
                                {
                                    // A new file with no FileNode gets an empty parent id.
                                    string fileNodeParentId = files[i].FileNode != null ? files[i].FileNode.ObjectId : string.Empty;
                                    request = new CommitRequest(fileNodeParentId, destPath, files[i].ParentId, files[i].ObjectId,
                                        false);
                                }
                                // Producing during the walk lets workers start uploading while the
                                // rest of the tree is still being scanned.
                                Produce(request);
                                count++;
                                _fileSystemController.OnNodeChangeEvent(request);
                                currentStackItem.NeedsCommit = true;
                            }
                        }
                    }

                    // A directory gets a request when any of its files or children changed, or
                    // when the cache already flags it; the root, which has no DirNodeInfo, gets
                    // null ids. Marking Parent makes the parent produce its own request on its
                    // later visit, so a change deep in the tree queues every ancestor up to the
                    // root.
                    if (currentStackItem.NeedsCommit ||
                        (currentStackItem.DirNodeInfo != null && currentStackItem.DirNodeInfo.NeedsCommit))
                    {
                        CommitRequest request = currentStackItem.DirNodeInfo != null
                            ? new CommitRequest(currentStackItem.DestPath, currentStackItem.DirNodeInfo.ParentId,
                                currentStackItem.DirNodeInfo.ObjectId, true, false)
                            : new CommitRequest(currentStackItem.DestPath, null, null, true, false);

                        Produce(request);
                        count++;
                        _fileSystemController.OnNodeChangeEvent(request);
                        if (currentStackItem.Parent != null)
                        {
                            currentStackItem.Parent.NeedsCommit = true;
                        }
                    }
                }
            }

            // Deleted subdirectories add to this count without adding a request, so it can exceed
            // the number of queued requests.
            return count;
        }

        /// <summary>
        /// Returns at once, and the outcome arrives later through CommitEvent. _isCommitting is set
        /// here, before the asynchronous call, so IsBusy is already true when the caller next
        /// checks it.
        /// </summary>
        public void Commit(string importRootPath, CommitInfo commitInfo)
        {
            _isCommitting = true;
            AsyncUtil.CallAsync<string, CommitInfo>(CommitInternal, importRootPath, commitInfo);
        }

        private void CommitInternal(string importRootPath, CommitInfo commitInfo)
        {
            if (string.IsNullOrEmpty(importRootPath))
            {
                throw new ArgumentNullException("importRootPath");
            }

            _cancelCommit = false;
            _hasFailure = false;
            CommitStopEventArgs eventArgs = null;

            try
            {
                // first prepare the commit, marking the work we need to do
                HeliumEventLog.Instance.Trace("Commit file system cache: start");
                int workCount = PrepareCommit(importRootPath);

                // No changes means no commit node; the event still fires from the finally block
                // with Success false and a count of zero.
                if (workCount == 0)
                {
                    eventArgs = new CommitStopEventArgs(false, 0, null);
                    return;
                }

                // we always wait for all data to be committed between commits so there is
                // no risk that the workers could be shutdown by a new commit before
                // the last commit has been flushed
                WaitForCompletion();

                if (IsStopping)
                {
                    eventArgs = new CommitStopEventArgs(false, workCount, null);
                    return;
                }

                // Directory nodes can only be built now, because they need the object ids that
                // workers stored on each completed file request.
                string commitRootOID = CreateNewCommitTree(_fileSystemController.GetRootDirectoryNodeInfo(), importRootPath);

                // A null id means the walk stopped, or skipped the root, before writing the root's
                // node.
                if (string.IsNullOrEmpty(commitRootOID) || IsStopping)
                {
                    eventArgs = new CommitStopEventArgs(false, workCount, null);
                    return;
                }

                // create commit object
                CommitNode commitNode = ObjectFactory.CreateCommitNode(commitRootOID, commitInfo);
                // The commit node is stored before SyncToRevision, so the cache is synced only to
                // a revision that has been written.
                _objectStore.WriteNode(commitNode, StorageTier.Tier1);

                // sync file system cache to commit object
                _fileSystemController.SyncToRevision(commitNode.ObjectId);

                eventArgs = new CommitStopEventArgs(true, workCount, commitNode.ObjectId);
            }
            finally
            {
                // Runs on every exit from the try block, including early returns and exceptions.
                // This clears IsBusy, empties the queue for the next commit and always gives
                // listeners an event. An exception leaves eventArgs null, which is reported as a
                // failure with a count of zero.
                _isCommitting = false;

                _queue.Initialize();

                if (eventArgs == null)
                {
                    eventArgs = new CommitStopEventArgs(false, 0, null);
                }

                CommitEvent.OnEvent(eventArgs);
                HeliumEventLog.Instance.Trace("Commit file system cache: stop");
            }
        }

        /// <summary>
        /// PulseAll wakes every waiting thread; workers that find the queue empty again simply wait
        /// once more.
        /// </summary>
        private void Produce(CommitRequest request)
        {
            lock (_queueLock)
            {
                _queue.AddRequest(request);
                Monitor.PulseAll(_queueLock);
            }
        }

        /// <summary>
        /// Blocks until a request is pending or shutdown is set. Shutdown wins even if requests
        /// remain, and the null it returns ends the worker loop. Cancellation and failure do not
        /// end the wait, so workers stay alive for the next commit.
        /// </summary>
        private CommitRequest Consume()
        {
            CommitRequest request;
            lock (_queueLock)
            {
                while (_queue.GetPendingRequestCount() == 0 && !_isShutdown)
                {
                    Monitor.Wait(_queueLock);
                }

                request = _isShutdown ? null : _queue.GetNextRequest();
            }

            return request;
        }

        /// <summary>
        /// Woken by the PulseAll after each completed request in ProcessRequests, and re-checks the
        /// incomplete count each time.
        /// </summary>
        private void WaitForCompletion()
        {
            lock (_queueLock)
            {
                // Returns once every queued request is completed, or on shutdown, when the workers
                // leave pending requests as they are.
                while (_queue.GetIncompletedRequestCount() > 0 && !_isShutdown)
                {
                    Monitor.Wait(_queueLock);
                }
            }
        }

        /// <summary>
        /// Setting the flag under the lock and pulsing lets waiters re-check at once. Through
        /// IsStopping the flag then halts the walks and the other workers' block uploads.
        /// </summary>
        private void OnFailure(CommitRequest request)
        {
            HeliumEventLog.Instance.Trace("CommitProcessor: failed to process node: " + request.ObjectId);
            lock (_queueLock)
            {
                _hasFailure = true;
                Monitor.PulseAll(_queueLock);
            }
        }

        /// <summary>
        /// Every path through the try block, including each continue, runs the finally block. So
        /// every request taken from the queue is marked complete and reported, which is what lets
        /// WaitForCompletion return.
        /// </summary>
        private void ProcessRequests()
        {
            CommitRequest request;
            while ((request = Consume()) != null)
            {
                bool success = true;
                try
                {
                    // only files need to be processed
                    if (request.IsDirectory)
                    {
                        // Directory requests complete here with success still true; their nodes
                        // are built later by CreateNewCommitTree.
                        continue;
                    }

                    // The existing atom is loaded by ObjectId and distributed from Tier0 to Tier1;
                    // if either step fails, the whole commit is marked failed.
                    if (request.SyncOnly)
                    {
                        AtomInfo atomInfo;
                        byte[] data, compressedData;

                        success = _atomRepository.LoadAtom(request.ObjectId, out atomInfo, out data, out compressedData);
                        if (!success)
                        {
                            OnFailure(request);
                            continue;
                        }

                        success = _atomRepository.DistributeAtom(atomInfo, compressedData,
                            StorageTier.Tier0, StorageTier.Tier1);
                        if (!success)
                        {
                            OnFailure(request);
                        }
                        continue;
                    }

                    // get the file info
                    FileInfo fileInfo = new FileInfo(request.Path);
                    // A file removed since the walk fails the request, and through OnFailure that
                    // stops the whole commit.
                    if (!fileInfo.Exists)
                    {
                        HeliumEventLog.Instance.Warning("Removed file: " + fileInfo.FullName);
                        success = false;
                        OnFailure(request);
                        continue;
                    }

                    AtomCatalog atomCatalog = DistributeCatalog(request, fileInfo, GetBlockSizeFromFileInfo(fileInfo));

                    if (atomCatalog == null)
                    {
                        // A null catalog after cancellation is not treated as a failure, so the
                        // request completes with success still true.
                        if (IsCommitCanceled)
                        {
                            continue;
                        }
                        HeliumEventLog.Instance.Trace("Failed to distribute file...skipping: " + fileInfo.FullName);
                        success = false;
                        OnFailure(request);
                        continue;
                    }

                    // create the file node object
                    HeliumEventLog.Instance.Trace("commit: " + fileInfo.FullName);
                    FileNode fileNode = ObjectFactory.CreateFileNode(request.FileNodeParentId, fileInfo.Name, fileInfo.Length,
                        fileInfo.LastAccessTimeUtc, fileInfo.LastWriteTimeUtc,
                        fileInfo.CreationTimeUtc, atomCatalog);

                    _objectStore.WriteNode(fileNode, StorageTier.Tier1);
                    // Overwriting ObjectId with the new node's id is how CreateNewCommitTree later
                    // finds each file's id through GetRequestByPath.
                    request.ObjectId = fileNode.ObjectId;
                }
                finally
                {
                    lock (_queueLock)
                    {
                        _queue.CompleteRequest(request, success);
                        Monitor.PulseAll(_queueLock);
                    }

                    _fileSystemController.OnNodeChangeEvent(request);
                }
            }
        }

        /// <summary>
        /// Builds DirectoryNodes with the same two-visit post-order walk as PrepareCommitInternal,
        /// so each child node is written and its id added to Parent.SubDirOIDs before the parent is
        /// built. Directories that were not queued are skipped, and an unchanged subdirectory keeps
        /// its existing object id instead of being rebuilt. Returns the new root directory's id, or
        /// null if the walk stopped or the root was never queued.
        /// </summary>
        private string CreateNewCommitTree(DirectoryNodeInfo dirNodeInfo, string rootDirPath)
        {
            string rootDirOID = null;
            CommitStackItem currentStackItem = new CommitStackItem(dirNodeInfo, rootDirPath);
            Stack<CommitStackItem> stack = new Stack<CommitStackItem>();
            stack.Push(currentStackItem);

            while (stack.Count > 0 && !IsStopping)
            {
                currentStackItem = stack.Pop();

                // only process committing dirs
                if (!_queue.IsQueuedByPath(currentStackItem.Path))
                {
                    continue;
                }

                List<FileNodeInfo> fileNodeInfos;
                List<DirectoryNodeInfo> directoryNodeInfos;
                _fileSystemController.FindFiles(currentStackItem.DirNodeInfo, currentStackItem.Path, true, out fileNodeInfos,
                    out directoryNodeInfos);

                if (directoryNodeInfos.Count > 0 && !currentStackItem.IsBack)
                {
                    currentStackItem.IsBack = true;
                    stack.Push(currentStackItem);

                    for (int i = 0; i < directoryNodeInfos.Count; i++)
                    {
                        // Subdirectories that are neither committing nor flagged keep their
                        // current id, which is added on this first visit; changed ones add their
                        // new id themselves once their node is written.
                        if (!directoryNodeInfos[i].IsCommitting && !directoryNodeInfos[i].NeedsCommit)
                        {
                            currentStackItem.SubDirOIDs.Add(directoryNodeInfos[i].ObjectId);
                            continue;
                        }
                        stack.Push(new CommitStackItem(currentStackItem, directoryNodeInfos[i],
                            Path.Combine(currentStackItem.Path, directoryNodeInfos[i].Name)));
                    }
                    continue;
                }

                // there are no subdirectories so we can create the directory node now

                // get file OIDs; the file nodes are now created and we have their OIDs
                List<string> fileNodes = new List<string>();
                for (int i = 0; i < fileNodeInfos.Count; i++)
                {
                    // Unchanged files keep their stored id, and any with an empty id are left out.
                    // Committing files take the id that a worker wrote onto their request.
                    if (!fileNodeInfos[i].IsCommitting)
                    {
                        if (!string.IsNullOrEmpty(fileNodeInfos[i].ObjectId))
                        {
                            fileNodes.Add(fileNodeInfos[i].ObjectId);
                        }
                    }
                    else
                    {
                        CommitRequest request = _queue.GetRequestByPath(Path.Combine(currentStackItem.Path, fileNodeInfos[i].Name));
                        fileNodes.Add(request.ObjectId);
                    }
                }

                // get directory last access and write time
                DirectoryInfo dirInfo = new DirectoryInfo(currentStackItem.Path);

                // create the directory node object
                DirectoryNode dirNode = ObjectFactory.CreateDirectoryNode(
                    GetCommitDirectoryName(currentStackItem.DirNodeInfo, rootDirPath, currentStackItem.Path),
                    fileNodes,
                    currentStackItem.SubDirOIDs,
                    dirInfo.LastAccessTimeUtc,
                    dirInfo.LastWriteTimeUtc,
                    dirInfo.CreationTimeUtc);

                // write the directory object
                if (currentStackItem.Parent != null)
                {
                    currentStackItem.Parent.SubDirOIDs.Add(dirNode.ObjectId);
                }
                else
                {
                    rootDirOID = dirNode.ObjectId;
                }

                HeliumEventLog.Instance.Trace("commit: " + currentStackItem.Path);
                _objectStore.WriteNode(dirNode, StorageTier.Tier1);
            }

            return rootDirOID;
        }

        /// <summary>
        /// Count is the work count from PrepareCommit, and CommitOID is set only when Success is
        /// true.
        /// </summary>
        public class CommitStopEventArgs : EventArgs
        {
            public readonly string CommitOID;
            public readonly int Count;
            public readonly bool Success;

            public CommitStopEventArgs(bool success, int count, string commitOID)
            {
                Success = success;
                Count = count;
                CommitOID = commitOID;
            }
        }

        /// <summary>
        /// When DirNodeInfo is null and the path equals the root path, the name is the directory
        /// separator as a string, for example "\" on Windows.
        /// </summary>
        private static string GetCommitDirectoryName(DirectoryNodeInfo directoryNodeInfo, string rootPath, string path)
        {
            if (directoryNodeInfo != null)
            {
                return directoryNodeInfo.Name;
            }
            if (string.CompareOrdinal(rootPath, path) != 0)
            {
                return Path.GetDirectoryName(path);
            }
            return Path.DirectorySeparatorChar.ToString();
        }

        /// <summary>
        /// Any exception other than HeliumException is swallowed and becomes a null result, which
        /// the worker reports as a failure unless the commit was cancelled. HeliumException is
        /// rethrown to the worker.
        /// </summary>
        private AtomCatalog DistributeCatalog(CommitRequest request, FileInfo fileInfo, int blockSize)
        {
            AtomCatalog catalogInfo = null;

            try
            {
                if (fileInfo.Length > 0)
                {
                    catalogInfo = DistributeNonZeroLengthCatalog(request, fileInfo, blockSize);
                }
                else
                {
                    // Empty files are neither read nor uploaded; their catalog holds one atom with
                    // the fixed zero-length id and size 0.
                    var atom = new AtomInfo(AtomRepositoryController.ZERO_LENGTH_ATOM_ID, 0, NodeType.FileBlockData);
                    catalogInfo = new AtomCatalog(AtomRepositoryController.ZERO_LENGTH_ATOM_ID, new AtomInfo[] { atom }, blockSize);
                }
            }
            catch (HeliumException)
            {
                throw;
            }
            catch (Exception)
            {

            }
            return catalogInfo;
        }

        private AtomCatalog DistributeNonZeroLengthCatalog(CommitRequest request, FileInfo fileInfo, int blockSize)
        {
            string fileHash = null;
            // Example: a 150,000-byte file with a 65,536-byte block size gives ceil(2.29) = 3
            // atoms, of 65,536, 65,536 and 18,928 bytes.
            int atomCount = (int)Math.Ceiling((double)fileInfo.Length / blockSize);
            AtomInfo[] atoms = new AtomInfo[atomCount];
            // A separate whole-file SHA-256 is needed only when there are several atoms; with one
            // atom, the file hash is just that atom's hash.
            SHA256 hashMaker = (atomCount > 1) ? new SHA256Managed() : null;

            IDataEnvelopeWriter envelopeWriter = DataEnvelopeWriterFactory.Create(_dataEnvelopeType);
            // One buffer is reused for every block, so each block is hashed and written before the
            // next Read overwrites it.
            byte[] atomData = new byte[blockSize];
            using (FileStream fs = File.Open(fileInfo.FullName, FileMode.Open, FileAccess.Read))
            {
                bool success = false;
                for (int i = 0; i < atomCount; i++)
                {
                    if (IsStopping)
                    {
                        success = false;
                        break;
                    }

                    // read the data and compute hash
                    int realSize = fs.Read(atomData, 0, atomData.Length);
                    // The atom count came from the length seen earlier, so a file that shrank
                    // since then runs out of data and throws, and DistributeCatalog passes that
                    // exception on.
                    if (realSize == 0)
                    {
                        throw new HeliumException("unexpected end of file");
                    }
                    string atomHash = CryptoUtil.ComputeHashAsHexString(atomData, 0, realSize);

                    AtomInfo atom = new AtomInfo(atomHash, realSize, NodeType.FileBlockData);

                    if (hashMaker != null)
                    {
                        hashMaker.TransformBlock(atomData, 0, realSize, atomData, 0);
                    }
                    else
                    {
                        fileHash = atomHash;
                    }
                    atoms[i] = atom;

                    // compress the data if needed and distribute it across
                    // the cloud for redundancy
                    byte[] compressedData;
                    envelopeWriter.WriteAtom(atomData, atom, _atomRepository.CompressionEnabled, out compressedData);
                    success = _atomRepository.DistributeAtom(atom, compressedData,
                        StorageTier.Tier1, StorageTier.Tier1);

                    if (!success)
                    {
                        break;
                    }

                    // Progress is reported as blocks done out of the total, for example 2 of 3
                    // after the second block.
                    _queue.UpdateProgress(request, i + 1, atoms.Length);
                    _fileSystemController.OnNodeChangeEvent(fileInfo, request.ParentId);
                }

                // The final transform runs only after every block succeeded. In the multi-atom
                // case, a stop or a failed upload leaves fileHash null, and the method returns
                // null.
                if (success && hashMaker != null)
                {
                    hashMaker.TransformFinalBlock(atomData, 0, 0);
                    fileHash = CryptoUtil.ByteArrayToHexString(hashMaker.Hash);
                }
            }

            if (string.IsNullOrEmpty(fileHash))
            {
                return null;
            }

            return new AtomCatalog(fileHash, atoms, blockSize);
        }

        /// <summary>
        /// The result sets both the atom size and, through Math.Ceiling in
        /// DistributeNonZeroLengthCatalog, the number of atoms. A zero-length file gets 0 here but
        /// never divides by it, because DistributeCatalog handles length 0 separately.
        /// </summary>
        private static int GetBlockSizeFromFileInfo(FileInfo fileInfo)
        {
            string extension = Path.GetExtension(fileInfo.FullName);

            // if file is smaller than 64K, just use it's length as the block size
            if (fileInfo.Length < CoreSettings.MinBlockSize)
            {
                return (int)fileInfo.Length;
            }

            // large media files get a 4MB block size, everything else gets a 64K block size
            if (CoreSettings.IsMediaFile(extension))
            {
                return (int)(fileInfo.Length > CoreSettings.MaxBlockSize ? CoreSettings.MaxBlockSize : fileInfo.Length);
            }
            return CoreSettings.DefaultBlockSize;
        }

        /// <summary>
        /// Frame for CreateNewCommitTree. SubDirOIDs collects the ids of child directory nodes,
        /// both unchanged and newly written, and IsBack marks the second visit.
        /// </summary>
        private class CommitStackItem
        {
            public readonly DirectoryNodeInfo DirNodeInfo;
            public readonly CommitStackItem Parent;
            public readonly string Path;
            public readonly List<string> SubDirOIDs = new List<string>();
            public bool IsBack;

            public CommitStackItem(DirectoryNodeInfo dirNodeInfo, string path)
            {
                DirNodeInfo = dirNodeInfo;
                Path = path;
            }

            public CommitStackItem(CommitStackItem parent, DirectoryNodeInfo dirNodeInfo, string path)
                : this(dirNodeInfo, path)
            {
                Parent = parent;
            }
        }

        /// <summary>
        /// Frame for PrepareCommitInternal. NeedsCommit is set by this directory's files or
        /// children and decides whether it queues a directory request.
        /// </summary>
        private class PrepareCommitStackItem
        {
            public readonly string DestPath;
            public readonly DirectoryNodeInfo DirNodeInfo;
            public readonly PrepareCommitStackItem Parent;
            public bool IsBack;
            public bool NeedsCommit;

            public PrepareCommitStackItem(DirectoryNodeInfo directoryNodeInfo, string destPath)
            {
                DirNodeInfo = directoryNodeInfo;
                DestPath = destPath;
            }

            public PrepareCommitStackItem(PrepareCommitStackItem parent, DirectoryNodeInfo dirNodeInfo, string path)
                : this(dirNodeInfo, path)
            {
                Parent = parent;
            }
        }
    }
}
