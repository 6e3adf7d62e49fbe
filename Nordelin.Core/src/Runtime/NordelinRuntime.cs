/*
 * Holds the single process-wide runtime and the volume runtimes loaded into it, keyed by volume
 * id. Load must be called first: it creates the instance and loads core settings from a per-user
 * application-data folder, and Instance throws until then. Every access to the volume table locks
 * on the dictionary itself. Load and unload notifications are raised through one event after that
 * lock is released, and Shutdown stops every loaded volume before the REST client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Nordelin.Core.Config;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Engine;
using Nordelin.Core.SQLite;
using Nordelin.Core.Util;
using Nordelin.Core.Web.RestClient;

namespace Nordelin.Core.Runtime
{
    public class NordelinRuntime
    {
        private static NordelinRuntime _instance;

        public static NordelinRuntime Instance
        {
            get
            {
                if (_instance == null)
                {
                    throw new HeliumException("Call Load first!");
                }
                return _instance;
            }
        }

        private readonly IDictionary<string, VolumeRuntime> Volumes = new Dictionary<string, VolumeRuntime>();
        /// <summary>
        /// This event carries both VolumeLoadedEventArgs and VolumeUnloadedEventArgs, so handlers
        /// tell loads from unloads by the argument type.
        /// </summary>
        public readonly AsyncEvent VolumeLoadEvent = new AsyncEvent();

        public class VolumeLoadedEventArgs : EventArgs
        {
            public VolumeLoadedEventArgs(string volumeId)
            {
                VolumeId = volumeId;
            }
            public string VolumeId { get; private set; }
        }

        public class VolumeUnloadedEventArgs : EventArgs
        {
            public VolumeUnloadedEventArgs(string volumeId)
            {
                VolumeId = volumeId;
            }
            public string VolumeId { get; private set; }
        }

        /// <summary>
        /// Returns the settings folder; for example, appName "Foo" gives a Foo folder under the
        /// roaming ApplicationData folder. Calling it again replaces the instance.
        /// </summary>
        public static string Load(string appName)
        {
            var userAppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appName);
            _instance = new NordelinRuntime();
            CoreSettings.Load(userAppData);
            return userAppData;
        }

        public void Shutdown()
        {
            lock (Volumes)
            {
                foreach (var volumeRuntime in Volumes.Values)
                {
                    volumeRuntime.Shutdown();
                }
                Volumes.Clear();
            }
            RestClient.Shutdown();
        }

        /// <summary>
        /// The file is loaded before the lock is taken, and a null from VolumeRuntime.Load returns
        /// null. If a runtime with the same volume id is already registered, that existing runtime
        /// is returned instead of the new one and no event fires.
        /// </summary>
        public VolumeRuntime LoadVolume(string heliumFile)
        {
            var triggerEvent = false;
            var volumeRuntime = VolumeRuntime.Load(heliumFile);
            if (volumeRuntime == null) return null;
            lock (Volumes)
            {
                if (Volumes.ContainsKey(volumeRuntime.VolumeId))
                {
                    volumeRuntime = Volumes[volumeRuntime.VolumeId];
                }
                else
                {
                    Volumes[volumeRuntime.VolumeId] = volumeRuntime;
                    triggerEvent = true;
                }
            }
            if (triggerEvent)
                VolumeLoadEvent.OnEvent(new VolumeLoadedEventArgs(volumeRuntime.VolumeId));

            return volumeRuntime;
        }

        /// <summary>
        /// An unknown id does nothing and raises no event; a known volume is shut down before it is
        /// removed.
        /// </summary>
        public void UnloadVolume(string volumeId)
        {
            var triggerEvent = false;
            lock (Volumes)
            {
                if (Volumes.ContainsKey(volumeId))
                {
                    var volumeRuntime = Volumes[volumeId];
                    volumeRuntime.Shutdown();
                    Volumes.Remove(volumeId);
                    triggerEvent = true;
                }
            }
            if (triggerEvent)
                VolumeLoadEvent.OnEvent(new VolumeUnloadedEventArgs(volumeId));
        }

        public static void CreateVolume(string heliumFile, VolumeConfig volumeConfig)
        {
            HeliumFile.Create(heliumFile, volumeConfig);
        }

        /// <summary>
        /// Generates the id as a GUID string with dashes and creates a volume with no adapters.
        /// </summary>
        public static VolumeConfig CreateVolume(string heliumFile, string volumeName)
        {
            var volumeId = Guid.NewGuid().ToString();
            return CreateVolume(heliumFile, volumeName, volumeId);
        }
        public static VolumeConfig CreateVolume(string heliumFile, string volumeName, string volumeId)
        {
            return HeliumFile.Create(heliumFile, volumeId, volumeName, null, new List<Nordelin.Core.Config.Models.AdapterConfig>());
        }

        /// <summary>
        /// Throws ArgumentException rather than returning null when the id is not loaded.
        /// </summary>
        public VolumeRuntime GetVolume(string volumeId)
        {
            VolumeRuntime volumeRuntime;
            lock (Volumes)
            {
                if (!Volumes.ContainsKey(volumeId))
                {
                    throw new ArgumentException("volume not found");
                }
                volumeRuntime = Volumes[volumeId];
            }
            return volumeRuntime;
        }

        public VolumeRuntime[] GetVolumes()
        {
            VolumeRuntime[] ret;
            lock (Volumes)
            {
                // Sized under the lock, so a volume loaded meanwhile cannot overrun it.
                ret = new VolumeRuntime[Volumes.Count];
                var i = 0;
                foreach (var sv in Volumes)
                {
                    ret[i++] = sv.Value;
                }
            }
            return ret;
        }

        /// <summary>
        /// Registers or replaces the runtime by id without raising VolumeLoadEvent.
        /// </summary>
        public void AddVolume(VolumeRuntime volumeRuntime)
        {
            lock (Volumes)
            {
                Volumes[volumeRuntime.VolumeId] = volumeRuntime;
            }
        }

        /// <summary>
        /// A config without a volume id is handled as a bare file: its pooled connection is dropped
        /// and the file deleted. Otherwise a volume that is currently loaded is refused, and a
        /// separate runtime is loaded only for the destroy and verify steps. Setting rt to null
        /// after the normal shutdown keeps the finally block from shutting it down twice, while any
        /// early return or exception still shuts it down.
        /// </summary>
        public bool DestroyVolume(VolumeConfig volumeConfig)
        {
            if (string.IsNullOrEmpty(volumeConfig.VolumeId))
            {
                // probably don't have a database or a corrupt database. Just try to delete the file
                DatabaseConnectionPool.Remove(volumeConfig.HeliumFilePath);
                return FileUtil.SafeFileDelete(volumeConfig.HeliumFilePath);
            }

            bool result;
            lock (Volumes)
            {
                if (Volumes.ContainsKey(volumeConfig.VolumeId))
                    return false;
            }

            var rt = VolumeRuntime.Load(volumeConfig.HeliumFilePath);
            if (rt == null) return false;

            try
            {
                var status = rt.StoragePool.DestroyVolume(volumeConfig.VolumeId);
                if (status != Adapters.Models.AdapterStatus.Success) return false;     // something bad happened, don't proceed

                result = rt.StoragePool.VerifyDestroyVolume(volumeConfig.VolumeId);
                if (!result) return false;   // something bad happened, don't proceed

                rt.Shutdown();
                rt = null;
            }
            finally
            {
                if (rt != null) rt.Shutdown();
            }

            return true;
        }
    }
}
