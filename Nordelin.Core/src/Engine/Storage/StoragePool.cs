/*
 * Keeps the list of storage adapters and, on every change, derives a snapshot of the connected
 * ones: the connected list, per-tier lists, an id map, the highest tiers and a comma-joined id
 * string. AddAdapter, RemoveAdapter and each raise of AdapterConnectivityEvent call
 * RebuildConnectedStorageAdapters, which reads the adapters under _lock, publishes new collections
 * and then sets IsOnline, which raises ConnectivityEvent only when its value flips. The bulk
 * connect, disconnect, move and destroy operations walk a copy of the adapters, or the published
 * connected list, in order, stop at the first status that is not Success and return that status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nordelin.Core.Adapters;
using Nordelin.Core.Adapters.Models;
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.Storage
{
    public class StoragePool
    {
        /// <summary>
        /// The pool's own handler for AdapterConnectivityEvent ignores these args and rebuilds from
        /// every adapter.
        /// </summary>
        public class AdapterConnectivityEventArgs : EventArgs
        {
            public readonly INordelinAdapter Adapter;
            public AdapterConnectivityEventArgs(INordelinAdapter adapter)
            {
                this.Adapter = adapter;
            }
        }

        /// <summary>
        /// Volatile so IsOnline reads on other threads see the latest value without taking _lock.
        /// </summary>
        private volatile bool _isOnline = false;
        public readonly AsyncEvent AdapterAddedEvent = new AsyncEvent();
        /// <summary>
        /// Any raise of this event, from whoever holds the pool, triggers a full rebuild of the
        /// connected views.
        /// </summary>
        public readonly AsyncEvent AdapterConnectivityEvent = new AsyncEvent();
        /// <summary>
        /// Raised only by the IsOnline setter, and only when the value actually changes.
        /// </summary>
        public readonly AsyncEvent ConnectivityEvent = new AsyncEvent();
        /// <summary>
        /// Master list, guarded by _lock; outside callers only ever get copies through GetAdapters.
        /// </summary>
        private readonly IList<INordelinAdapter> _adapters = new List<INordelinAdapter>();
        private readonly Object _lock = new Object();

        public StoragePool()
        {
            this.AdapterConnectivityEvent.Event += AdapterConnectivityEvent_Event;
            // With no adapters yet, this leaves empty views, both tiers at Int32.MinValue and
            // IsOnline false; no ConnectivityEvent fires because false equals the initial value.
            this.RebuildConnectedStorageAdapters();
        }


        public bool IsOnline
        {
            get
            {
                return this._isOnline;
            }
            private set
            {
                // Setting the same value twice raises nothing; only a false-to-true or
                // true-to-false change does.
                var state = this._isOnline;
                this._isOnline = value;
                if (state != this._isOnline)
                {
                    ConnectivityEvent.OnEvent(new EventArgs());
                }
            }
        }

        /// <summary>
        /// Stays Int32.MinValue while the pool holds no adapters.
        /// </summary>
        public Int32 MaxTier { get; private set; }
        public Int32 MaxConnectedTier { get; private set; }

        /// <summary>
        /// Each rebuild assigns new collections instead of editing the old ones, so a reference
        /// taken earlier keeps its older snapshot.
        /// </summary>
        public List<INordelinAdapter> ConnectedAdapters { get; private set; }
        public Dictionary<int, List<INordelinAdapter>> ConnectedAdaptersTierPool { get; private set; }
        public Dictionary<int, INordelinAdapter> ConnectedAdapterMap { get; private set; }
        /// <summary>
        /// For connected adapters with config ids 3 and 7 this is "3,7"; with none connected it is
        /// the empty string.
        /// </summary>
        public String ConnectedAdapterQuerySet { get; private set; } 

       private void AdapterConnectivityEvent_Event(EventArgs obj)
        {
            this.RebuildConnectedStorageAdapters();
        }

        public INordelinAdapter[] GetAdapters()
        {
            INordelinAdapter[] array;
            lock (this._lock)
            {
                // Sized under the lock, so an add in between cannot leave it too short for CopyTo.
                array = new INordelinAdapter[_adapters.Count];
                this._adapters.CopyTo(array, 0);
            }
            return array;
        }

        private void RebuildConnectedStorageAdapters()
        {
            // Rebuilds run one at a time under the lock, so a rebuild that read the adapters
            // earlier cannot publish its views after a later one.
            lock (this._lock)
            {
                // GetAdapters takes _lock again; C# monitor locks are reentrant on the same
                // thread, so this nested lock does not block.
                INordelinAdapter[] current = this.GetAdapters();
                List<INordelinAdapter> connectedAdapters = new List<INordelinAdapter>();
            
                Dictionary<int, List<INordelinAdapter>> tierPool = new Dictionary<int, List<INordelinAdapter>>();

                int maxConnectedtier = Int32.MinValue;
                int maxtier = Int32.MinValue;

                Dictionary<int, INordelinAdapter> adapterMap = new Dictionary<int, INordelinAdapter>();

                List<int> adapterIdSet = new List<int>();
                foreach (var adapter in current)
                {

                    // The tier of every adapter feeds MaxTier, connected or not; only connected
                    // ones feed the other views.
                    int tier = adapter.GetTier();
                    maxtier = Math.Max(maxtier, tier);
                
                    if (adapter.IsConnected())
                    {
                        connectedAdapters.Add(adapter);
                        maxConnectedtier = Math.Max(maxConnectedtier, tier);

                        if (!tierPool.ContainsKey(tier))
                        {
                            tierPool.Add(tier, new List<INordelinAdapter>());
                        }
                        tierPool[tier].Add(adapter);

                        int adapterId = adapter.GetConfig().Id;
                        // Two connected adapters with the same config Id make Add throw, which
                        // leaves the method before any view is stored, so the previous views
                        // remain.
                        adapterMap.Add(adapterId, adapter);

                        adapterIdSet.Add(adapterId);
                    }
                }

                //store state
                this.MaxTier = maxtier;
                // Remains Int32.MinValue when nothing is connected, because it only changes inside
                // the connected branch.
                this.MaxConnectedTier = maxConnectedtier;

                this.ConnectedAdapters = connectedAdapters;

                this.ConnectedAdaptersTierPool = tierPool;

                this.ConnectedAdapterMap = adapterMap;

                List<String> adapterIdStrings = new List<string>();
                adapterIdSet.ForEach(x => adapterIdStrings.Add(x.ToString()));
                this.ConnectedAdapterQuerySet = string.Join(",", adapterIdStrings.ToArray());
            }

            // Set last, from the published views, so ConnectivityEvent handlers see the maps
            // already rebuilt. The event is raised outside the lock.
            this.IsOnline = this.ConnectedAdapters.Count > 0;
        }


        /// <summary>
        /// Unlike DisconnectAll, this ignores each returned status and tries every adapter. Views
        /// are not rebuilt here; they change only if something raises AdapterConnectivityEvent.
        /// </summary>
        public void Shutdown()
        {
            var current = this.GetAdapters();
            foreach (var adapter in current)
            {
                adapter.Disconnect();
            }
        }
        /// <summary>
        /// The list accepts the same adapter twice. The rebuild can raise ConnectivityEvent before
        /// AdapterAddedEvent fires.
        /// </summary>
        public void AddAdapter(INordelinAdapter adapter)
        {
            lock (this._lock)
            {
                this._adapters.Add(adapter);
            }
            this.RebuildConnectedStorageAdapters();
            // Raised after the rebuild, so handlers already see the new adapter in the views if it
            // is connected.
            AddAdapterEventArgs e = new AddAdapterEventArgs();
            e.Adapter = adapter;
            this.AdapterAddedEvent.OnEvent(e);
        }
        /// <summary>
        /// Removes only the first occurrence; an adapter not in the list still triggers a rebuild.
        /// </summary>
        public void RemoveAdapter(INordelinAdapter adapter)
        {
            lock (this._lock)
            {
                this._adapters.Remove(adapter);
            }
            this.RebuildConnectedStorageAdapters();
        }

        /// <summary>
        /// Uses the published connected snapshot. With no connected adapters it returns Success; on
        /// failure the adapters already processed keep their moves.
        /// </summary>
        public AdapterStatus MoveAtoms(string srcVolumeId, string destVolumeId)
        {
            AdapterStatus status = AdapterStatus.Success;
            var connectedAdapters = this.ConnectedAdapters;
            foreach (var adapter in connectedAdapters)
            {
                status = adapter.MoveAtoms(srcVolumeId, destVolumeId);
                if (status != AdapterStatus.Success)
                {
                    break;
                }
            }
            return status;
        }


        /// <summary>
        /// Same walk as MoveAtoms: stops at the first failing adapter, and volumes already
        /// destroyed on earlier adapters stay destroyed.
        /// </summary>
        public AdapterStatus DestroyVolume(string volumeId)
        {
            AdapterStatus status = AdapterStatus.Success;
            var connectedAdapters = this.ConnectedAdapters;
            foreach (var adapter in connectedAdapters)
            {
                status = adapter.DestroyVolume(volumeId);
                if (status != AdapterStatus.Success)
                {
                    break;
                }
            }
            return status;
        }


        /// <summary>
        /// Checks every adapter, connected or not. Returns true only if each one describes the
        /// volume successfully with zero atoms, and also returns true when the pool holds no
        /// adapters.
        /// </summary>
        public bool VerifyDestroyVolume(string volumeId)
        {
            var adapters = this.GetAdapters();
            AtomDescription[] descriptions;
            AdapterStatus status;
            foreach (var adapter in adapters)
            {
                status = adapter.Describe(volumeId, out descriptions);
                if (status != AdapterStatus.Success ||
                    descriptions.Length > 0)
                {
                    return false;
                }
            }
            return true;
        }

        public AdapterStatus DisconnectAll()
        {
            AdapterStatus status = AdapterStatus.Success;
            var adapters = this.GetAdapters();
            foreach (var adapter in adapters)
            {
                status = adapter.Disconnect();
                if (status != AdapterStatus.Success)
                {
                    break;
                }
            }
            return status;
        }

        public AdapterStatus ConnectAll()
        {
            AdapterStatus status = AdapterStatus.Success;
            var adapters = this.GetAdapters();
            foreach (var adapter in adapters)
            {
                status = adapter.Connect();
                if (status != AdapterStatus.Success)
                {
                    break;
                }
            }
            return status;
        }

        /// <summary>
        /// ConnectAll is skipped entirely if any disconnect fails, so some adapters can be left
        /// disconnected.
        /// </summary>
        public AdapterStatus CycleConnections()
        {
            AdapterStatus status = this.DisconnectAll();
            if (status != AdapterStatus.Success)
            {
                return status;
            }
            status = this.ConnectAll();
            return status;
        }

        public AdapterStatus DisconnectCloudAdapters()
        {
            // Covers every tier from Tier2 up, because the upper bound is Int32.MaxValue.
            return this.DisconnectAdaptersByTier(StorageTier.Tier2, Int32.MaxValue);
        }

        public AdapterStatus DisconnectLocalAdapters()
        {
            // Inclusive range: both Tier0 and Tier1 adapters are disconnected.
            return this.DisconnectAdaptersByTier(StorageTier.Tier0, StorageTier.Tier1);
        }

        public AdapterStatus ConnectCloudAdapters()
        {
            return this.ConnectAdaptersByTier(StorageTier.Tier2, Int32.MaxValue);
        }

        public AdapterStatus ConnectLocalAdapters()
        {
            return this.ConnectAdaptersByTier(StorageTier.Tier0, StorageTier.Tier1);
        }

        /// <summary>
        /// Both bounds are inclusive; minTier greater than maxTier matches nothing and returns
        /// Success.
        /// </summary>
        public AdapterStatus DisconnectAdaptersByTier(Int32 minTier, Int32 maxTier)
        {
            AdapterStatus status = AdapterStatus.Success;
            var adapters = this.GetAdapters();
            foreach (var adapter in adapters)
            {
                Int32 tier = adapter.GetTier();
                if ((tier >= minTier) &&
                    (tier <= maxTier))
                {
                    status = adapter.Disconnect();
                    if (status != AdapterStatus.Success)
                    {
                        break;
                    }
                }
            }
            return status;
        }

        public AdapterStatus ConnectAdaptersByTier(Int32 minTier, Int32 maxTier)
        {
            AdapterStatus status = AdapterStatus.Success;
            var adapters = this.GetAdapters();
            foreach (var adapter in adapters)
            {
                Int32 tier = adapter.GetTier();
                if ((tier >= minTier) &&
                    (tier <= maxTier))
                {
                    status = adapter.Connect();
                    if (status != AdapterStatus.Success)
                    {
                        break;
                    }
                }
            }
            return status;
        }

        public AdapterStatus DisconnectAdaptersByType(Type type)
        {
            AdapterStatus status = AdapterStatus.Success;
            var adapters = this.GetAdapters();
            foreach (var adapter in adapters)
            {
                // Exact runtime type match: subclasses of type are not disconnected.
                if (adapter.GetType() == type)
                {
                    status = adapter.Disconnect();
                    if (status != AdapterStatus.Success)
                    {
                        break;
                    }
                }
            }
            return status;
        }

        /// <summary>
        /// Connects every adapter whose runtime type equals type exactly, stopping at the first
        /// failure.
        /// </summary>
        public AdapterStatus ConnectAdapterByType(Type type)
        {
            AdapterStatus status = AdapterStatus.Success;
            var adapters = this.GetAdapters();
            foreach (var adapter in adapters)
            {
                if (adapter.GetType() == type)
                {
                    status = adapter.Connect();
                    if (status != AdapterStatus.Success)
                    {
                        break;
                    }
                }
            }
            return status;
        }
    }
}
