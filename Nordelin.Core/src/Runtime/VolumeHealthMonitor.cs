using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Engine.Processors;
using Nordelin.Core.Util;
using System;

namespace Nordelin.Core.Runtime
{
  /// <summary>
  /// Monitors volume health in the background, typically run in a separate app process
  /// since it doesn't really update the health to observers (like GUI) but simply calls
  /// code that already does it.
  ///
  /// Listens for various updates to run the health test.
  /// </summary>
  public class VolumeHealthMonitor
  {
    /// <summary>
    /// Runs a full sync after connectivity changes, added adapters and commits, and raises
    /// HealthUpdate when a sync event arrives.
    /// </summary>
    private readonly VolumeRuntime _volumeRuntime;
    private readonly object _lock = new object();

    public readonly AsyncEvent HealthUpdate = new AsyncEvent();

    private VolumeHealthMonitor(VolumeRuntime volumeRuntime)
    {
      _volumeRuntime = volumeRuntime;

      // Subscribes at construction, so Uninitialize must be called to release the runtime's
      // references to this monitor.
      this.SubscribeToEvents();
    }

    public static VolumeHealthMonitor Create(VolumeRuntime volumeRuntime)
    {
      return new VolumeHealthMonitor(volumeRuntime);
    }

    /// <summary>
    /// Start the monitoring
    /// </summary>
    public void Start()
    {
      this.StartSync();
    }

    /// <summary>
    /// Tear down
    /// </summary>
    public void Uninitialize()
    {
      this.UnsubscribeFromEvents();
    }

    private void SubscribeToEvents()
    {
      _volumeRuntime.StoragePool.ConnectivityEvent.Event +=
        new Action<EventArgs>(ConnectivityEvent_Event);
      _volumeRuntime.StoragePool.AdapterAddedEvent.Event +=
        new Action<EventArgs>(AdapterAddedEvent_Event);
      _volumeRuntime.CommitProcessor.CommitEvent.Event +=
        new Action<EventArgs>(CommitEvent_Event);
      _volumeRuntime.SyncProcessor.SyncEvent.Event +=
        new Action<EventArgs>(SyncEvent_Event);
    }

    private void UnsubscribeFromEvents()
    {
      // Removing a new delegate works because delegates to the same method on the same target are
      // equal.
      _volumeRuntime.StoragePool.ConnectivityEvent.Event -=
        new Action<EventArgs>(ConnectivityEvent_Event);
      _volumeRuntime.StoragePool.AdapterAddedEvent.Event -=
        new Action<EventArgs>(AdapterAddedEvent_Event);
      _volumeRuntime.CommitProcessor.CommitEvent.Event -=
        new Action<EventArgs>(CommitEvent_Event);
      _volumeRuntime.SyncProcessor.SyncEvent.Event -=
        new Action<EventArgs>(SyncEvent_Event);
    }

    private void SyncEvent_Event(EventArgs obj)
    {
      // A sync start says nothing new about health, so only later sync events trigger a check.
      if (obj is SyncStartEventArgs)
        return;

      bool isAllManifestNodesSynced;
      VolumeHealth health = this._volumeRuntime.AtomRepository.DetermineVolumeHealth(out isAllManifestNodesSynced);
      VolumeHealthEventArgs e = new VolumeHealthEventArgs();
      e.VolumeHealth = health;
      this.HealthUpdate.OnEvent(e);
    }

    private void AdapterAddedEvent_Event(EventArgs obj)
    {
      StartSync();
    }

    private void CommitEvent_Event(EventArgs obj)
    {
      StartSync();
    }

    private void ConnectivityEvent_Event(EventArgs obj)
    {
      StartSync();
    }

    private void StartSync()
    {
      // Checking outside the lock skips the wait when a sync is already running; the same checks
      // are repeated under the lock so two callers cannot both start one.
      if (this._volumeRuntime.SyncProcessor.IsBusy)
        return;

      // An all-zero VolumeId means the volume has not been created yet, so there is nothing to
      // sync.
      if (_volumeRuntime.Config.VolumeId == Guid.Empty.ToString())
      {
        // Do nothing if volume has not been created yet
        return;
      }

      lock (this._lock)
      {
        if (this._volumeRuntime.SyncProcessor.IsBusy)
          return;

        if (this._volumeRuntime.Config.VolumeId == Guid.Empty.ToString())
        {
          // Do nothing if volume has not been created yet
          return;
        }

        this._volumeRuntime.SyncProcessor.SyncAllRevisions(_volumeRuntime.FileSystemRootPath);
      }
    }

  }
}
