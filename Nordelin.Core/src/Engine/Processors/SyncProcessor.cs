/*
 * Copies revision graphs, and optionally file data, across storage tiers using worker threads that
 * share one SyncQueue. A public sync call adds one request for a commit and then blocks in
 * WaitForCompletion. Each worker takes a request, loads and distributes its atom, and queues child
 * requests for a commit's root directory and for a directory's files and subdirectories; for file
 * nodes it can also distributes data atoms. _queueLock guards all queue access, and its pulses
 * wake both idle workers and callers that are waiting. Start must run before the sync methods, or
 * nothing takes requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Nordelin.Core.Adapters;
using Nordelin.Core.Config;
using Nordelin.Core.Engine.AtomRepository;
using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Engine.FileSystem;
using Nordelin.Core.Engine.ObjectStore;
using Nordelin.Core.Engine.ObjectStore.Models;
using Nordelin.Core.Engine.Processors.Models;
using Nordelin.Core.Engine.Storage;
using Nordelin.Core.EventLog;
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.Processors {
	public class SyncProcessor {
		private readonly AtomRepositoryController _atomRepository;
		private readonly FileSystemController _fileSystemController;
		private readonly SyncHistoryCache _historyCache;
		private readonly object _queueLock = new object();
		private readonly IObjectStore _objectStore;
		private readonly SyncQueue _queue;
		/// <summary>
		/// Volatile so that workers and waiting callers see the write made by Shutdown. Consume,
		/// WaitForCompletion and the worker loops all check it.
		/// </summary>
		private volatile bool _isShutdown;
		private Thread[] _threads;
		private readonly StoragePool _storagePool;
		public readonly AsyncEvent SyncEvent = new AsyncEvent();
		/// <summary>
		/// Counts public operations in flight. Only the change from 0 to 1 raises SyncStart and
		/// only the change from 1 to 0 raises SyncStop, so IsBusy is true while any operation runs.
		/// </summary>
		private long _syncEventReference;

		public SyncProcessor(StoragePool storagePool, FileSystemController fileSystemController, IObjectStore objectStore, AtomRepositoryController atomRepository, SyncQueue syncQueue, SyncHistoryCache historyCache) {
			_storagePool = storagePool;
			_fileSystemController = fileSystemController;
			_objectStore = objectStore;
			_atomRepository = atomRepository;
			_queue = syncQueue;
			_historyCache = historyCache;
		}

		public void Start(int workerThreads) {
			_threads = new Thread[workerThreads];
			for (var i = 0; i < _threads.Length; i++) {
				// Each thread runs ProcessRequests until Consume returns null after Shutdown.
				_threads[i] = new Thread(ProcessRequests);
				_threads[i].Start();
			}
		}

		public void Shutdown() {
			// The flag is set before the pulse under the lock, so threads waiting in Consume or
			// WaitForCompletion wake and see it. Each Join waits at most 500 ms, so Shutdown can
			// return while a worker is still running.
			_isShutdown = true;
			lock (_queueLock) Monitor.PulseAll(_queueLock);
			foreach (var thread in _threads) thread.Join(500);
		}

		public bool IsBusy { get { return Interlocked.Read(ref _syncEventReference) > 0; } }

		private void ReferenceSyncEvent() {
			var refCount = Interlocked.Increment(ref _syncEventReference);
			if (refCount == 1) SyncEvent.OnEvent(new SyncStartEventArgs());
		}

		private void DereferenceSyncEvent() {
			var refCount = Interlocked.Decrement(ref _syncEventReference);
			if (refCount == 0) SyncEvent.OnEvent(new SyncStopEventArgs());
		}

		public bool AssembleRevisionHistory() {
			return AssembleRevisionHistory(false);
		}

		/// <summary>
		/// Reverses the history list, then makes sure each commit's atom is in tier 0, writing the
		/// raw data there if it is missing. Returns false at the first commit that fails to load or
		/// write. A shutdown ends the loop early but still returns true.
		/// </summary>
		public bool AssembleRevisionHistory(bool buildMap) {
			ReferenceSyncEvent();
			try {
				if (buildMap) _atomRepository.RebuildAtomMap();
				List<RevisionDescription> commits = _atomRepository.GetRevisionHistory();
				commits.Reverse();
				foreach (RevisionDescription revision in commits) {
					if (_isShutdown) break;
					string commitOID = revision.CommitOID;
					AtomInfo atomInfo;
					byte[] atomData;
					byte[] rawData;
					bool result = _atomRepository.LoadAtom(commitOID, out atomInfo, out atomData, out rawData);
					if (result == false) {
						HeliumEventLog.Instance.Error(string.Format("Failed Assembling Object: {0}", commitOID));
						return false;
					}
					if (_atomRepository.IsAtomInTier0(commitOID) == false) {
						result = _atomRepository.WriteAtomToTier0(commitOID, rawData);
						if (result == false) {
							HeliumEventLog.Instance.Error(string.Format("Failed writing to tier 0: {0}", commitOID));
							return false;
						}
					}
				}
				return true;
			}
			finally {
				DereferenceSyncEvent();
			}
		}

		public bool SyncAllRevisions(string rootPath) {
			var result = true;
			// This outer reference keeps IsBusy true between revisions and stops SyncStart and
			// SyncStop from firing for each one. A failed revision does not stop the loop; it only
			// makes the result false.
			ReferenceSyncEvent();
			try {
				List<RevisionDescription> commits = _atomRepository.GetRevisionHistory();
				commits.Reverse();
				foreach (RevisionDescription revision in commits) {
					if (!SyncRevision(rootPath, revision.CommitOID)) {
						result = false;
					}
				}
			}
			finally {
				DereferenceSyncEvent();
			}

			return result;
		}

		public bool SyncRevision(string rootPath, string commitOID) {
			bool success = true;
			var requests = new List<SyncRequest>();
			var maxConnectedTier = _storagePool.MaxConnectedTier;
			// A negative max tier means no tier is connected, so the call fails at once without
			// raising sync events.
			if (maxConnectedTier < 0) return false;
			// Graph nodes go to tiers 0 through maxConnectedTier; file data goes to tiers
			// fileDataMinTier through maxConnectedTier, with fileDataMinTier capped by the configured
			// minimum.
			var fileDataMinTier = Math.Min(CoreSettings.Instance.UpdateStorageMinTier, maxConnectedTier);
			// For example, with max connected tier 2 and a configured minimum of 1, file data goes
			// to tiers 1 and 2; a configured minimum of 3 is capped to 2, so file data goes to
			// tier 2 only.
			var fileDataMaxTier = maxConnectedTier;

			// Child requests carry this callback too, so it runs once for every node in the tree,
			// on worker threads and under _queueLock. Requests that succeed are collected for
			// MarkTreeAsComplete, and any failure clears success.
			Produce(new SyncRequest(rootPath, null, commitOID, false, StorageTier.Tier0, maxConnectedTier, fileDataMinTier, fileDataMaxTier, true, request => {
				if (request.Status) {
					lock (requests) requests.Add(request);
				}
				else {
					success = false;
				}
			}));
			ReferenceSyncEvent();
			try {
				WaitForCompletion();
				// A shutdown leaves the tree unfinished.
				if (_isShutdown) success = false;
				if (success) _historyCache.MarkTreeAsComplete(requests);
			}
			finally {
				DereferenceSyncEvent();
			}
			return success;
		}

		public bool AssembleRevisionTree(string rootPath, string commitOID) {
			bool success = true;
			// Graph nodes go to tiers 0 to 1. IncludeFileData is false, so workers skip file data,
			// and nothing is marked complete in the history cache.
			Produce(new SyncRequest(rootPath, null, commitOID, false, StorageTier.Tier0, StorageTier.Tier1, StorageTier.Tier0, StorageTier.Tier2, false, request => {
				if (!request.Status) success = false;
			}));
			ReferenceSyncEvent();
			try {
				WaitForCompletion();
				if (_isShutdown) success = false;
			}
			finally {
				DereferenceSyncEvent();
			}
			return success;
		}

		#region Production and Consumption

		private void Produce(SyncRequest request) {
			lock (_queueLock) {
				_queue.AddRequest(request);
				// PulseAll is used because the same monitor holds both idle workers and callers
				// waiting in WaitForCompletion.
				Monitor.PulseAll(_queueLock);
			}
		}

		private SyncRequest Consume() {
			SyncRequest request;
			lock (_queueLock) {
				while (_queue.GetPendingRequestCount() == 0 && !_isShutdown) {
					Monitor.Wait(_queueLock);
				}
				// Returns null only on shutdown, which ends the worker's loop; pending requests
				// stay in the queue.
				request = _isShutdown ? null : _queue.GetNextRequest();
			}
			return request;
		}

		/// <summary>
		/// Waits for every incomplete request in the shared queue, including ones queued by other
		/// callers, not only this caller's tree. A shutdown ends the wait, as the workers then leave
		/// pending requests as they are.
		/// </summary>
		public void WaitForCompletion() {
			lock (_queueLock) {
				while (_queue.GetIncompletedRequestCount() > 0 && !_isShutdown) {
					Monitor.Wait(_queueLock);
				}
			}
		}

		#endregion

		private void ProcessRequests() {
			SyncRequest request;
			while ((request = Consume()) != null) {
				// The finally block runs on every exit from the try, including continue. That is
				// how each request gets completed, passed to its callback and removed, which keeps
				// the count that WaitForCompletion checks correct.
				bool result = true;
				AtomInfo atomInfo = null;
				try {
					// Check if object is already complete...
					result = _historyCache.IsNodeTreeComplete(request);
					// A tree the cache already marks complete finishes with result true, and its
					// children are never queued.
					if (result) continue;

					// Load atom and distribute (does not distribute file data)...
					byte[] rawData;
					byte[] atomData;
					result = _atomRepository.LoadAtom(request.ObjectId, out atomInfo, out rawData, out atomData);
					if (!result) continue;
					result = _atomRepository.DistributeAtom(atomInfo, atomData, request.GraphNodeMinTier, request.GraphNodeMaxTier);
					if (!result) continue;

					// If this is a revision commit...
					if (atomInfo.AtomType == NodeType.CommitNode) {
						CommitNode commitNode = _objectStore.LoadCommitNode(request.ObjectId, rawData);
						// A node that fails to load fails the request, so the tree is not recorded as
						// complete.
						if (commitNode == null) { result = false; continue; }
						// The root directory request keeps the same path, tier ranges, data flag
						// and callback, so the callback covers the whole tree.
						Produce(new SyncRequest(request.Path, null, commitNode.RootDirectoryOID, true, request.GraphNodeMinTier, request.GraphNodeMaxTier, request.FileDataMinTier, request.FileDataMaxTier, request.IncludeFileData, request.Callback));
					}

					// If this is a directory commit...
					else if (atomInfo.AtomType == NodeType.DirectoryNode) {
						DirectoryNode dirNode = _objectStore.LoadDirectoryNode(request.ObjectId, rawData);
						if (dirNode == null) { result = false; continue; }
						// A directory named only by the separator adds no path segment. For
						// example, with root path P, a subdirectory named docs sets Path to P plus
						// docs for the requests queued for its children.
						request.Path = Path.Combine(request.Path, dirNode.Name == Path.DirectorySeparatorChar.ToString() ? string.Empty : dirNode.Name);

						// ... recurse through subfiles.
						for (var i = 0; i < dirNode.FileOIDList.Count; i++) {
							// On shutdown the remaining children are not queued, but this request
							// still completes with its current result.
							if (_isShutdown) break;
							var subFileOID = dirNode.FileOIDList[i];
							HeliumEventLog.Instance.Trace(string.Format("SubFile Object: {0}", subFileOID));
							Produce(new SyncRequest(request.Path, null, subFileOID, false, request.GraphNodeMinTier, request.GraphNodeMaxTier, request.FileDataMinTier, request.FileDataMaxTier, request.IncludeFileData, request.Callback));
						}

						// ... recurse through subdirs.
						for (var i = 0; i < dirNode.SubDirOIDList.Count; i++) {
							if (_isShutdown) break;
							var subDirOID = dirNode.SubDirOIDList[i];
							HeliumEventLog.Instance.Trace(string.Format("SubDirectory Object: {0}", subDirOID));
							Produce(new SyncRequest(request.Path, null, subDirOID, true, request.GraphNodeMinTier, request.GraphNodeMaxTier, request.FileDataMinTier, request.FileDataMaxTier, request.IncludeFileData, request.Callback));
						}
					}

					// If this is a file commit...
					else if (atomInfo.AtomType == NodeType.FileNode && request.IncludeFileData) {
						FileNode fileNode = FileNode.Load(request.ObjectId, rawData);
						// A zero-size file skips its catalog and completes with result true.
						if (fileNode.FileSize == 0) continue;
						request.Path = Path.Combine(request.Path, fileNode.FileName);

						// Assemble composite atoms...
						AtomInfo[] atoms = fileNode.Catalog.Atoms;
						for (var j = 0; j < atoms.Length; j++) {
							if (_isShutdown) break;
							int expectedCount, presentCount;
							// Only atoms that have fewer copies in the file-data tier range than
							// expected are loaded and distributed again. A failed atom marks the
							// request as failed, but the loop goes on with the rest.
							_atomRepository.GetAtomInventory(atoms[j].AtomId, request.FileDataMinTier, request.FileDataMaxTier, out expectedCount, out presentCount);
							if (expectedCount != presentCount) {
								bool atomResult = _atomRepository.LoadAtom(atoms[j].AtomId, out atomInfo, out rawData, out atomData);
								if (!atomResult) result = false;
								else {
									atomResult = _atomRepository.DistributeAtom(atomInfo, atomData, request.FileDataMinTier, request.FileDataMaxTier);
									if (!atomResult) result = false;
								}
							}
						}
					}
				}
				finally {
					// Completion, callback and removal happen in one locked block, so
					// WaitForCompletion cannot wake between these steps.
					lock (_queueLock) {
						_queue.CompleteRequest(request, result);
						if (request.Callback != null) request.Callback(request);
						_queue.RemoveRequest(request);
						Monitor.PulseAll(_queueLock);
					}
					// The change event is raised outside the lock and not for commit nodes.
					// atomInfo is still null when the request was skipped from the cache, so no
					// event is raised in that case.
					if (atomInfo != null && atomInfo.AtomType != NodeType.CommitNode) {
						_fileSystemController.OnNodeChangeEvent(request);
					}
				}
			}
		}
	}
}
