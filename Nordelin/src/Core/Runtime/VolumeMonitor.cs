/*
 * Runs revision assembly for one volume on a background worker, and raises NewVersionDetected when
 * the newest stored revision differs from the one the config marks as current. Assembly starts on
 * Start and again on each storage pool connectivity event that arrives while the pool is online.
 * Create subscribes to the pool's events and Uninitialize unsubscribes from them. A request that
 * arrives while a run is in progress is dropped, not queued. DoWork reports its outcome through
 * e.Result, and the completion handler turns only a newer revision into the event.
 */
using System;
using System.ComponentModel;
using Nordelin.Core.Util;

namespace Nordelin.Core.Runtime
{
    public class VolumeMonitor
    {
        /// <summary>
        /// Supplies the storage pool, config, sync processor and object store, which are read both
        /// from event handlers and from the worker thread.
        /// </summary>
        private readonly VolumeRuntime _volumeRuntime;
        /// <summary>
        /// A single worker, so at most one assembly runs at a time.
        /// </summary>
        private readonly BackgroundWorker _bgwAssemble;
        /// <summary>
        /// Guards only the start decision in StartAssembly, not the assembly work itself.
        /// </summary>
        private readonly object _lock = new object();

        public readonly AsyncEvent NewVersionDetected = new AsyncEvent();

        /// <summary>
        /// Subscribing here means a connectivity event can start assembly even before Start is
        /// called.
        /// </summary>
        private VolumeMonitor(VolumeRuntime volumeRuntime)
        {
            _bgwAssemble = new BackgroundWorker();
            _bgwAssemble.DoWork += bgwAssemble_DoWork;
            _bgwAssemble.RunWorkerCompleted += bgwAssemble_RunWorkerCompleted;
            _volumeRuntime = volumeRuntime;

            SubscribeToEvents();
        }

        public static VolumeMonitor Create(VolumeRuntime volumeRuntime)
        {
            return new VolumeMonitor(volumeRuntime);
        }

        public void Start()
        {
            StartAssembly();
        }

        /// <summary>
        /// A run already in progress is not stopped and can still raise NewVersionDetected.
        /// </summary>
        public void Uninitialize()
        {
            UnsubscribeFromEvents();
        }

        private void SubscribeToEvents()
        {
            _volumeRuntime.StoragePool.ConnectivityEvent.Event += ConnectivityEvent_Event;
            _volumeRuntime.StoragePool.AdapterAddedEvent.Event += AdapterAddedEvent_Event;
        }

        private void UnsubscribeFromEvents()
        {
            _volumeRuntime.StoragePool.ConnectivityEvent.Event -= ConnectivityEvent_Event;
            _volumeRuntime.StoragePool.AdapterAddedEvent.Event -= AdapterAddedEvent_Event;
        }

        private void AdapterAddedEvent_Event(EventArgs obj)
        {
        }

        void ConnectivityEvent_Event(EventArgs obj)
        {
            // Connectivity events that arrive while the pool is offline start nothing.
            if (!_volumeRuntime.StoragePool.IsOnline) return;

            StartAssembly();
        }

        private void StartAssembly()
        {
            // The outer checks skip taking the lock in the common busy case. The repeated checks
            // inside the lock matter because another thread may start the worker between the first
            // check and the lock, and RunWorkerAsync throws InvalidOperationException when the
            // worker is busy.
            if (!_bgwAssemble.IsBusy)
            {
                if (_volumeRuntime.Config.VolumeId != Guid.Empty.ToString())
                {
                    lock (_lock)
                    {
                        if (!_bgwAssemble.IsBusy)
                        {
                            if (_volumeRuntime.Config.VolumeId != Guid.Empty.ToString())
                            {
                                _bgwAssemble.RunWorkerAsync();
                            }
                        }
                    }
                }
            }
        }

        private enum AssembleResult
        {
            Failed,
            SuccessLatest,
            SuccessNotLatest
        }
        /// <summary>
        /// Runs on the worker thread. For example, if the config's current OID is A and the newest
        /// revision is B, the tree for B is assembled under the root path, and success yields
        /// SuccessNotLatest.
        /// </summary>
        private void bgwAssemble_DoWork(object sender, DoWorkEventArgs e)
        {
            var assembled = _volumeRuntime.SyncProcessor.AssembleRevisionHistory();
            if (assembled == false)
            {
                e.Result = AssembleResult.Failed;
                return;
            }

            var mostRecentRevision = _volumeRuntime.ObjectStore.GetMostRecentRevision();
            if (mostRecentRevision == null)
            {
                e.Result = AssembleResult.Failed;
                return;
            }

            // If the newest revision is the current one, there is nothing new and the tree is not
            // rebuilt.
            if (mostRecentRevision.CommitOID == _volumeRuntime.Config.CurrentRevisionOID)
            {
                e.Result = AssembleResult.SuccessLatest;
                return;
            }

            // Config.CurrentRevisionOID is not updated here, so a later run compares against the
            // same current value.
            assembled = _volumeRuntime.SyncProcessor.AssembleRevisionTree(_volumeRuntime.FileSystemRootPath, mostRecentRevision.CommitOID);
            e.Result = assembled ? AssembleResult.SuccessNotLatest : AssembleResult.Failed;
        }

        /// <summary>
        /// Only SuccessNotLatest raises NewVersionDetected. Failed, SuccessLatest and a DoWork that
        /// threw all end quietly.
        /// </summary>
        private void bgwAssemble_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Reading e.Result after DoWork threw would rethrow its exception here.
            if (e.Error != null)
            {
                return;
            }

            // The cast depends on DoWork setting a Result on every path.
            var assembleResult = (AssembleResult)e.Result;
            if (assembleResult == AssembleResult.Failed)
            {
                return;
            }

            if (assembleResult == AssembleResult.SuccessLatest)
            {
                return;
            }

            NewVersionDetected.OnEvent();
        }
    }
}
