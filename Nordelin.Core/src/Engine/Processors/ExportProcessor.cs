/*
 * Retrieves stored files to disk through a producer and consumer queue shared under _queueLock.
 * PrepareExport walks a directory tree or takes one file, adds ExportRequests to the ExportQueue
 * and pulses all waiters. Worker threads from Start take pending requests in Consume, write each
 * file from its atoms, then complete and remove the request. Every queue change pulses all
 * waiters, so idle workers and WaitForCompletion both re-check their conditions. Shutdown sets a
 * flag that ends walks, waits and writes, then joins the threads Start created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Nordelin.Core.Engine.AtomRepository;
using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Engine.FileSystem;
using Nordelin.Core.Engine.FileSystem.Models;
using Nordelin.Core.Engine.ObjectStore;
using Nordelin.Core.Engine.ObjectStore.Models;
using Nordelin.Core.Engine.Processors.Models;
using Nordelin.Core.EventLog;
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.Processors
{
    /// <summary>
    /// Retrieves files of the current revision to disk: PrepareExport queues them, worker threads
    /// write each file from its atoms, and WaitForCompletion blocks until the queue is drained.
    /// </summary>
    public class ExportProcessor
    {
        private readonly AtomRepositoryController _atomRepository;
        private readonly FileSystemController _fileSystemController;
        private readonly IObjectStore _objectStore;
        private readonly object _queueLock = new object();
        private readonly ExportQueue _queue;
        /// <summary>
        /// Read without the lock by the walk in PrepareExport and the atom loop in ExportFile;
        /// volatile makes the value set by Shutdown visible to them.
        /// </summary>
        private volatile bool _isShutdown;
        private Thread[] _threads;

        public ExportProcessor(FileSystemController fileSystemController, IObjectStore objectStore,
            AtomRepositoryController atomRepository, ExportQueue exportQueue)
        {
            _fileSystemController = fileSystemController;
            _objectStore = objectStore;
            _atomRepository = atomRepository;
            _queue = exportQueue;
        }

        public void Start(int workerThreads)
        {
            _threads = new Thread[workerThreads];

            for (int i = 0; i < _threads.Length; i++)
            {
                // Each worker loops in ProcessRequests until Consume returns null, which happens
                // only once shutdown is flagged.
                _threads[i] = new Thread(ProcessRequests);
                _threads[i].Start();
            }
        }

        public void Shutdown()
        {
            // Set before pulsing, so threads woken in Consume or WaitForCompletion see the flag
            // and leave their wait loops.
            _isShutdown = true;

            lock (_queueLock)
            {
                Monitor.PulseAll(_queueLock);
            }

            foreach (Thread thread in _threads)
            {
                // Each join gives up after 500 ms, so a worker still inside ExportFile may outlive
                // Shutdown until its next atom check.
                thread.Join(500);
            }
        }

        /// <summary>
        /// Queues every stored file below the directory, creating its folders on disk.
        /// </summary>
        public void PrepareExport(DirectoryNodeInfo dirNodeInfo, string path)
        {
            var stack = new Stack<KeyValuePair<DirectoryNodeInfo, string>>();
            stack.Push(new KeyValuePair<DirectoryNodeInfo, string>(dirNodeInfo, path));
            // An explicit stack replaces recursion. Subfolders are popped last-in first-out, and
            // the loop stops early on shutdown.
            while (stack.Count > 0 && !_isShutdown)
            {
                var item = stack.Pop();
                // Created before listing, so a stored folder with no files still appears on disk.
                FileUtil.SafeDirectoryCreate(item.Value);

                List<FileNodeInfo> files;
                List<DirectoryNodeInfo> dirs;
                _fileSystemController.FindFiles(item.Key, item.Value, true, out files, out dirs);
                foreach (var file in files)
                {
                    // Overwrite is false here, so files whose local copy is unchanged are skipped
                    // rather than queued.
                    PrepareExport(file, Path.Combine(item.Value, file.Name), false);
                }
                foreach (var dir in dirs)
                {
                    // Folders that exist only on disk have nothing to retrieve.
                    if (!string.IsNullOrEmpty(dir.ObjectId))
                    {
                        stack.Push(new KeyValuePair<DirectoryNodeInfo, string>(dir, Path.Combine(item.Value, dir.Name)));
                    }
                }
            }
        }

        /// <summary>
        /// Queues one file. Without overwrite, a file whose local copy is unchanged is left as it
        /// is. Returns false when the file has no stored version.
        /// </summary>
        public bool PrepareExport(FileNodeInfo fileNodeInfo, string path, bool overwrite)
        {
            if (fileNodeInfo.FileNode == null || fileNodeInfo.IsDeleted)
            {
                return false;
            }
            // Returning true here counts the file as handled, although no request is queued for
            // it.
            if (!overwrite && File.Exists(path) && !FileSystemController.IsFileModified(path, fileNodeInfo))
            {
                return true;
            }

            var request = new ExportRequest(path, fileNodeInfo.ParentId, fileNodeInfo.ObjectId, false);
            lock (_queueLock)
            {
                _queue.AddRequest(request);
                Monitor.PulseAll(_queueLock);
            }
            // Raised after the lock is released, so event handlers never run while the queue lock
            // is held.
            _fileSystemController.OnNodeChangeEvent(request);
            return true;
        }

        public void WaitForCompletion()
        {
            lock (_queueLock)
            {
                // Waits until no request is still incomplete. It also returns on shutdown, even if
                // requests remain.
                while (_queue.GetIncompletedRequestCount() > 0 && !_isShutdown)
                {
                    Monitor.Wait(_queueLock);
                }
            }
        }

        private ExportRequest Consume()
        {
            ExportRequest request;
            lock (_queueLock)
            {
                while (_queue.GetPendingRequestCount() == 0 && !_isShutdown)
                {
                    Monitor.Wait(_queueLock);
                }

                // After shutdown, null is returned even when requests are still pending, which
                // ends the worker's loop.
                request = _isShutdown ? null : _queue.GetNextRequest();
            }

            return request;
        }

        private void ProcessRequests()
        {
            ExportRequest request;
            while ((request = Consume()) != null)
            {
                bool success = false;
                try
                {
                    success = ExportFile(request);
                }
                catch (Exception ex)
                {
                    HeliumEventLog.Instance.Error(string.Format("Failed to retrieve {0}: {1}", request.Path, ex.Message));
                }
                finally
                {
                    // Both an exception and a false result delete the partly written file, so a
                    // failed retrieval leaves no file that could read as complete.
                    if (!success)
                    {
                        FileUtil.SafeFileDelete(request.Path);
                    }

                    // Completed requests are removed, so the same path can be retrieved again.
                    lock (_queueLock)
                    {
                        // Completing, removing and pulsing in one locked step lets
                        // WaitForCompletion see the lower count as soon as it wakes.
                        _queue.CompleteRequest(request, success);
                        _queue.RemoveRequest(request);
                        Monitor.PulseAll(_queueLock);
                    }

                    _fileSystemController.OnNodeChangeEvent(request);
                }
            }
        }

        /// <summary>
        /// Writes the file's atoms in catalog order and gives it the stored write time, so it reads
        /// as unmodified afterwards.
        /// </summary>
        private bool ExportFile(ExportRequest request)
        {
            FileNode fileNode = _objectStore.LoadFileNode(request.RetrieveObjectId);
            AtomInfo[] atoms = fileNode.Catalog.Atoms;

            // Needed for single-file exports, whose folder may not exist yet; PrepareExport for a
            // directory creates folders itself.
            FileUtil.SafeDirectoryCreate(Path.GetDirectoryName(request.Path));
            using (FileStream fs = File.Create(request.Path))
            {
                for (int i = 0; i < atoms.Length; i++)
                {
                    if (_isShutdown)
                    {
                        return false;
                    }

                    // Atoms of size zero load nothing, but they still advance the progress count
                    // below.
                    if (atoms[i].AtomSize > 0)
                    {
                        AtomInfo atomInfo;
                        byte[] data, rawData;
                        if (!_atomRepository.LoadAtom(atoms[i].AtomId, out atomInfo, out data, out rawData))
                        {
                            HeliumEventLog.Instance.Error("Failed to load atom: " + atoms[i].AtomId);
                            return false;
                        }
                        // Only atomInfo.AtomSize bytes of the loaded buffer are written.
                        fs.Write(data, 0, atomInfo.AtomSize);
                    }

                    // Progress is counted in atoms, not bytes. After the third of four atoms, 3
                    // and 4 are reported, whatever their sizes.
                    _queue.UpdateProgress(request, i + 1, atoms.Length);
                    _fileSystemController.OnNodeChangeEvent(fileNode, request.Path, i + 1, atoms.Length);
                }
            }

            // Called after the using block has closed the stream, so no later write changes the
            // time again.
            SetLastWriteTimeUtc(request.Path, fileNode.LastWriteTime);
            return true;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int utimensat(int dirfd, string path, long[] times, int flags);

        /// <summary>
        /// Mono sets write times in whole microseconds, which would make the file read as modified,
        /// so on Unix the time is set to the 100 ns tick through utimensat.
        /// </summary>
        private static void SetLastWriteTimeUtc(string path, DateTime time)
        {
            // Runs on every platform. On Unix the call below then overwrites the modification time
            // with full tick precision.
            File.SetLastWriteTimeUtc(path, time);
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                const int AT_FDCWD = -100;
                const long UTIME_OMIT = (1L << 30) - 2L;
                // Ticks since the Unix epoch. For 12,345,678,901 ticks this gives 1234 seconds and
                // a remainder of 5,678,901 ticks, which is 567,890,100 ns.
                long ticks = time.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
                // Two timespec pairs: the access time's nanosecond field is UTIME_OMIT, so that
                // time stays unchanged, and the modification time is given as seconds and
                // nanoseconds.
                utimensat(AT_FDCWD, path, new[] { 0, UTIME_OMIT, ticks / TimeSpan.TicksPerSecond, ticks % TimeSpan.TicksPerSecond * 100 }, 0);
            }
        }
    }
}
