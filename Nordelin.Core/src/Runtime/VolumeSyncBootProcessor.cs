/*
 * Runs a full atom-map rebuild once, when the storage pool goes online, and a rebuild for a single
 * adapter each time one is added. The online handler starts the full rebuild on a
 * BackgroundWorker; only a run that does not throw sets _bootComplete and raises BootComplete,
 * after which later online transitions do nothing. Uninitialize detaches the handlers from the
 * pool's events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Nordelin.Core.Adapters;
using Nordelin.Core.Engine.Storage;
using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Util;
using Nordelin.Core.Adapters.Models;
using Nordelin.Core.EventLog;

namespace Nordelin.Core.Runtime
{
    public class VolumeSyncBootProcessor 
    {
        private readonly VolumeRuntime _volumeRuntime;

        private volatile bool _bootComplete = false;
        /// <summary>
        /// Reused for every attempt; the IsBusy check keeps RunWorkerAsync from being called while
        /// a run is still going, which BackgroundWorker rejects.
        /// </summary>
        private readonly BackgroundWorker _bgwRebuildMap;

        public AsyncEvent BootComplete = new AsyncEvent();

        private VolumeSyncBootProcessor(VolumeRuntime volumeRuntime)
        {
            this._bgwRebuildMap = new BackgroundWorker();
            this._bgwRebuildMap.DoWork += bgwRebuildMap_DoWork;
            this._bgwRebuildMap.RunWorkerCompleted += bgwRebuildMap_RunWorkerCompleted;

            this._volumeRuntime = volumeRuntime;
            // ConnectivityEvent fires only on a change, so if the pool is already online at
            // creation, boot waits for the next transition to online.
            this.SubscribeToEvents();
        }

        public static VolumeSyncBootProcessor Create(VolumeRuntime volumeRuntime)
        {
            return new VolumeSyncBootProcessor(volumeRuntime);
        }

        public void Uninitialize()
        {
            this.UnsubscribeFromEvents();
        }

        private void SubscribeToEvents()
        {
            this._volumeRuntime.StoragePool.ConnectivityEvent.Event += ConnectivityEvent_Event;
            this._volumeRuntime.StoragePool.AdapterAddedEvent.Event += AdapterAddedEvent_Event;
        }

        private void UnsubscribeFromEvents()
        {
            this._volumeRuntime.StoragePool.ConnectivityEvent.Event -= ConnectivityEvent_Event;
            this._volumeRuntime.StoragePool.AdapterAddedEvent.Event -= AdapterAddedEvent_Event;
        }


        private void AdapterAddedEvent_Event(EventArgs obj)
        {
            // StoragePool raises this event with AddAdapterEventArgs; any other argument type
            // would make this cast throw.
            AddAdapterEventArgs args = (AddAdapterEventArgs)obj;
            // Runs whether or not boot has completed, and independently of the BackgroundWorker.
            AsyncUtil.CallAsync(() =>
            {
                _volumeRuntime.AtomRepository.RebuildAtomMap(new List<INordelinAdapter>() {
                    args.Adapter
                });
            });
        }

        private void ConnectivityEvent_Event(EventArgs obj)
        {
            // ConnectivityEvent fires on both transitions; going offline is ignored here.
            if (!this._volumeRuntime.StoragePool.IsOnline)
            {
                return;
            }
            this.CompleteBootIfNeeded(); 
        }

        private void CompleteBootIfNeeded()
        {
            if (_bootComplete)
            {
                return;
            }

            if (!this._bgwRebuildMap.IsBusy)
            {
                string volId = _volumeRuntime.Config.VolumeId;
                // When the configured volume id equals Guid.Empty's string form, no rebuild starts
                // and boot stays incomplete.
                if (volId != Guid.Empty.ToString())
                {
                    _bgwRebuildMap.RunWorkerAsync();
                }
            }
        }

        private void bgwRebuildMap_DoWork(object sender, DoWorkEventArgs e)
        {
            this._volumeRuntime.AtomRepository.RebuildAtomMap();
        }

        /// <summary>
        /// A rebuild that threw leaves boot incomplete, so the next online transition runs it again.
        /// </summary>
        private void bgwRebuildMap_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                HeliumEventLog.Instance.Error(string.Format("Failed to rebuild the atom map: {0}", e.Error));
                return;
            }
            // This is the only place boot is marked complete; later online transitions return
            // early in CompleteBootIfNeeded.
            this._bootComplete = true;
            this.BootComplete.OnEvent();
        }
    }
}
