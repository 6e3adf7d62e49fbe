using System;
using System.Net.NetworkInformation;
using Nordelin.Core.EventLog;
using Nordelin.Core.Util;

namespace Nordelin.Core.Runtime
{
    /// <summary>
    /// This class connects the adapters of one volume when its view opens and follows the
    /// network: cloud adapters are disconnected while the network is gone and connected again
    /// when it comes back. Local adapters stay connected.
    /// </summary>
    public class ConnectivityMonitor
    {
        private readonly VolumeRuntime _volumeRuntime;
        private readonly System.Windows.Forms.Timer _connectTimer;

        private ConnectivityMonitor(VolumeRuntime volumeRuntime)
        {
            _volumeRuntime = volumeRuntime;

            try
            {
                NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
            }
            catch (Exception ex)
            {
                // Without change notices the adapters are still connected once below.
                HeliumEventLog.Instance.Warning("network changes cannot be followed: " + ex.Message);
            }

            // Connecting can wait on remote storage, so it runs off the UI thread. The local
            // tiers go first so that a failing cloud adapter cannot keep them offline. It starts
            // on the timer's first tick, after the view's Load has also created its boot
            // processor, so that processor sees the pool come online.
            _connectTimer = new System.Windows.Forms.Timer { Interval = 1 };
            _connectTimer.Tick += (sender, e) =>
            {
                _connectTimer.Stop();
                AsyncUtil.CallAsync(() =>
                                        {
                                            _volumeRuntime.StoragePool.ConnectLocalAdapters();
                                            _volumeRuntime.StoragePool.ConnectCloudAdapters();
                                        });
            };
            _connectTimer.Start();
        }

        public static ConnectivityMonitor Create(VolumeRuntime volumeRuntime)
        {
            return new ConnectivityMonitor(volumeRuntime);
        }

        /// <summary>
        /// Stops following the network and disconnects every adapter of the volume.
        /// </summary>
        public void Uninitialize()
        {
            _connectTimer.Dispose();
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
            _volumeRuntime.StoragePool.DisconnectAll();
        }

        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
            {
                _volumeRuntime.StoragePool.ConnectCloudAdapters();
            }
            else
            {
                _volumeRuntime.StoragePool.DisconnectCloudAdapters();
            }
        }
    }
}
