/*
 * Loads a volume from its helium file and wires up the services that run it. Load reads the volume
 * config, builds a StoragePool from the adapter entries by reflection, and passes both to the
 * private constructor. The constructor creates one controller that serves as both atom repository
 * and object store, creates the queues and the file system controller, and starts the three
 * processors. SaveConfig writes the config back with the pool's current adapters, SetRevision
 * records a revision and raises RevisionChanged, and Shutdown stops the processors before the
 * repository.
 */
using System;
using System.Collections.Generic;

using Nordelin.Core;
using Nordelin.Core.Config;
using Nordelin.Core.Adapters;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Util;
using Nordelin.Core.EventLog;

using Nordelin.Core.SQLite;
using Nordelin.Core.Engine.Storage;
using Nordelin.Core.Engine.Processors;
using Nordelin.Core.Engine.AtomRepository;
using Nordelin.Core.Engine.FileSystem;
using Nordelin.Core.Engine.ObjectStore;
using Nordelin.Core.Engine.DataEnvelopes;
using Nordelin.Core.Engine.DataEnvelopes.Models;

using System.Reflection;

namespace Nordelin.Core.Runtime
{
    public class VolumeRuntime
    {
        /// <summary>
        /// Reached only through Load. The queues are created before FileSystemController and the
        /// processors because the same queue instances are handed to both.
        /// </summary>
        private VolumeRuntime(VolumeConfig volumeConfig, StoragePool storagePool)
        {
            this.HeliumFilePath = volumeConfig.HeliumFilePath;
            this.Config = volumeConfig;
            this.StoragePool = storagePool;
            this.FileSystemRootPath = VolumeUtil.GetFileSystemRootPath(volumeConfig.HeliumFilePath);

            // One controller instance fills both AtomRepository and ObjectStore, so both fields
            // refer to the same object, which uses hash-enveloped data.
            var atomRepository = new AtomRepositoryController(volumeConfig, this.StoragePool, this.HeliumFilePath, DataEnvelopeType.HashEnvelopedData);
            this.AtomRepository = atomRepository;
            this.ObjectStore = atomRepository;

            var fileSystemNodeSerializer = new FileSystemNodeSerializer(this.HeliumFilePath, this.ObjectStore);
            this.CommitQueue = new CommitQueue();
            this.ExportQueue = new ExportQueue();
            this.SyncQueue = new SyncQueue();
            this.SyncHistoryCache = new SyncHistoryCache();

            this.FileSystem = new FileSystemController(this.ObjectStore, this.AtomRepository, fileSystemNodeSerializer, this.CommitQueue, this.ExportQueue);

            this.SyncProcessor = new SyncProcessor(this.StoragePool, this.FileSystem, this.ObjectStore, this.AtomRepository, this.SyncQueue, this.SyncHistoryCache);
            // Each processor is started right after it is built and is passed the machine's
            // logical processor count, so the runtime is already working when Load returns.
            this.SyncProcessor.Start(Environment.ProcessorCount);

            this.CommitProcessor = new CommitProcessor(this.FileSystem, this.ObjectStore, this.AtomRepository, DataEnvelopeType.HashEnvelopedData, this.CommitQueue);
            this.CommitProcessor.Start(Environment.ProcessorCount);

            this.ExportProcessor = new ExportProcessor(this.FileSystem, this.ObjectStore, this.AtomRepository, this.ExportQueue);
            this.ExportProcessor.Start(Environment.ProcessorCount);
        }

        /// <summary>
        /// Also the key of the database connection pool entry that Shutdown removes.
        /// </summary>
        private string HeliumFilePath { get; set; }
        public string FileSystemRootPath { get; private set; }

        public readonly AtomRepositoryController AtomRepository;

        public readonly VolumeConfig Config;

        public readonly FileSystemController FileSystem;

        public readonly IObjectStore ObjectStore;

        public readonly CommitProcessor CommitProcessor;
        public readonly ExportProcessor ExportProcessor;
        public readonly SyncProcessor SyncProcessor;

        public readonly CommitQueue CommitQueue;
        public readonly ExportQueue ExportQueue;
        public readonly SyncQueue SyncQueue;

        public readonly SyncHistoryCache SyncHistoryCache;

        public string VolumeId { get { return this.Config.VolumeId; } }
        public StoragePool StoragePool { get; private set; }

        /// <summary>
        /// The processors hold the repository and object store, so they are stopped before
        /// AtomRepository shuts down. The connection pool entry is dropped last.
        /// </summary>
        public void Shutdown()
        {
            this.ExportProcessor.Shutdown();
            this.CommitProcessor.Shutdown();
            this.SyncProcessor.Shutdown();
            this.AtomRepository.Shutdown();
            DatabaseConnectionPool.Remove(this.HeliumFilePath);
        }

        public void SaveConfig()
        {
            // Replaces the stored adapter list with configs from the live pool, so the file
            // records the adapters the pool holds now rather than those read at Load.
            this.Config.Adapters = CreateAdapterConfig(this.StoragePool);
            HeliumFile.Serialize(this.HeliumFilePath, this.Config);
        }

        /// <summary>
        /// Produces one config per pool adapter, in the order GetAdapters yields them; an empty
        /// pool gives an empty list.
        /// </summary>
        private static List<AdapterConfig> CreateAdapterConfig(StoragePool storagePool)
        {
            List<AdapterConfig> adapterConfigs = new List<AdapterConfig>();
            foreach (INordelinAdapter adapter in storagePool.GetAdapters())
            {
                adapterConfigs.Add(adapter.GetConfig());
            }

            return adapterConfigs;
        }

        public static VolumeRuntime Load(string heliumFile)
        {
            var volumeConfig = HeliumFile.LoadVolumeConfig(heliumFile);
            // A config without a VolumeId makes Load return null, so callers must check the
            // result.
            if (String.IsNullOrEmpty(volumeConfig.VolumeId))
            {
                return null;
            }

            StoragePool storagePool = new StoragePool();
            foreach (AdapterConfig adapterConfig in volumeConfig.Adapters)
            {
                // Each adapter is initialized with the pool's own connectivity event. Entries
                // whose type cannot be resolved come back null and are left out of the pool.
                var adapter = Create(storagePool.AdapterConnectivityEvent, adapterConfig);
                if (adapter != null)
                {
                    storagePool.AddAdapter(adapter);
                }
            }

            return new VolumeRuntime(volumeConfig, storagePool);
        }

        private static INordelinAdapter Create(AsyncEvent connectivityEvent, AdapterConfig adapterConfig)
        {
            INordelinAdapter adapter = null;
            try
            {
                var typeString = adapterConfig.TypeId;
                // Without an assembly-qualified name, Type.GetType searches only the calling
                // assembly and the core library, so a null result falls back to scanning every
                // loaded assembly.
                var type = Type.GetType(typeString);
                if (type != null)
                {
                    // CreateInstance needs a public parameterless constructor. A type that does
                    // not implement INordelinAdapter yields null here.
                    adapter =
                         Assembly.GetAssembly(type).CreateInstance(adapterConfig.TypeId) as INordelinAdapter;
                }
                else
                {
                    var availableAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                    // The first assembly that defines the type wins and the loop stops, even if
                    // the instance does not cast to INordelinAdapter.
                    foreach (var assembly in availableAssemblies)
                    {
                        type = assembly.GetType(typeString);

                        if (type != null)
                        {
                            adapter = assembly.CreateInstance(typeString) as INordelinAdapter;
                            break;
                        }
                    }
                }
            }
            catch (Exception) // assume type wasn't found based on provided typeId
            {
                // Any failure in lookup or construction is logged and leaves adapter null, so one
                // bad entry does not stop the volume from loading.
                HeliumEventLog.Instance.Warning(String.Format("ignoring unknown adapter type {0}", adapterConfig.TypeId));
                // adapter left null
            }

            if (adapter != null)
            {
                adapter.Initialize(connectivityEvent, adapterConfig);
            }

            return adapter;
        }

        /// <summary>
        /// The revision is saved to the helium file before RevisionChanged fires. The event carries
        /// an empty EventArgs, so handlers read Config.CurrentRevisionOID to get the new value.
        /// </summary>
        public void SetRevision(string commitOID)
        {
            this.Config.CurrentRevisionOID = commitOID;
            this.SaveConfig();
            this.RevisionChanged.OnEvent(new EventArgs());
        }
        public readonly AsyncEvent RevisionChanged = new AsyncEvent();
    }

}
