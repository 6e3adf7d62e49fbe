using Nordelin.Core.Adapters.Models;
using Nordelin.Core.Config.Models;
using Nordelin.Core.Util;
using System.Collections.Generic;

namespace Nordelin.Core.Adapters
{
  /// <summary>
  /// Adapter Interface
  /// </summary>
  public interface INordelinAdapter
  {
    /// <summary>
    /// Initialize the adapter
    /// </summary>
    /// <param name="connectivityEvent">Event to raise on connects, disconnects</param>
    /// <param name="adapterConfig">Adapter configuration</param>
    void Initialize(AsyncEvent connectivityEvent, AdapterConfig adapterConfig);

    /// <summary>
    /// List details about the adapter
    /// </summary>
    /// <returns>Name-value pairs of details</returns>
    Dictionary<string, string> DescribeAdapter();

    /// <summary>
    /// Get current adapter configuration.
    /// </summary>
    /// <returns>Adapter config</returns>
    AdapterConfig GetConfig();

    /// <summary>
    /// Get the current tier of this adapter. Higher numbers
    /// are more reliable.
    /// </summary>
    int GetTier();

    /// <summary>
    /// Check to see if the adapter is connected.
    /// </summary>
    /// <returns>True if already connected; else false</returns>
    /// <remarks>This method should complete quickly.</remarks>
    bool IsConnected();

    /// <summary>
    /// Connect to the pool asynchronously.
    /// </summary>
    /// <returns>Status code</returns>
    AdapterStatus Connect();

    /// <summary>
    /// Disconnect to the pool asynchronously.
    /// </summary>
    /// <returns>Status code</returns>
    AdapterStatus Disconnect();

    /// <summary>
    /// Remove an atom from the adapter.
    /// </summary>
    /// <param name="volumeId">Volume Id</param>
    /// <param name="atomId">Atom Id</param>
    /// <returns>Operation status</returns>
    AdapterStatus RemoveAtom(string volumeId, string atomId);

    /// <summary>
    /// Destroy all atoms of the specified volume at the adapter.
    /// </summary>
    /// <param name="volumeId">Volume Id</param>
    /// <returns>Operation status</returns>
    AdapterStatus DestroyVolume(string volumeId);

    /// <summary>
    /// Get details on a volume.
    /// </summary>
    /// <remarks>
    /// The meaning of null vs. empty for the descriptions array is undefined; assume that they can be used interchangeably.
    /// </remarks>
    /// <param name="volumeId">Volume Id</param>
    /// <param name="descriptions">Descriptions of the atoms; empty array if none</param>
    /// <returns>Operation status</returns>
    AdapterStatus Describe(string volumeId, out AtomDescription[] descriptions);

    /// <summary>
    /// Describe the volumes available.
    /// </summary>
    /// <param name="volumeIds">Array of volumes; null if result is not successful, empty if result is successful but no volumes found</param>
    /// <returns>Operation status</returns>
    AdapterStatus DescribeVolumes(out string[] volumeIds);

    /// <summary>
    /// Write the atom
    /// </summary>
    /// <param name="volumeId">Volume Id</param>
    /// <param name="atomId">Atom Id</param>
    /// <param name="atomData">Atom data</param>
    /// <returns>Operation status</returns>
    AdapterStatus WriteAtom(string volumeId, string atomId, byte[] atomData);

    /// <summary>
    /// Read an atom
    /// </summary>
    /// <param name="atomId">Atom Id</param>
    /// <param name="atomData">Atom data if found; undefined if not found</param>
    /// <remarks>
    /// Returns an empty atomData if the atom is found but has no data
    /// </remarks>
    /// <returns>Operation status</returns>
    AdapterStatus ReadAtom(string volumeId, string atomId, out byte[] atomData);

    /// <summary>
    /// Move atoms from source to destination volume
    /// </summary>
    /// <param name="srcVolumeId">Source volume name</param>
    /// <param name="destVolumeId">Destination volume name</param>
    /// <returns>Operation status</returns>
    AdapterStatus MoveAtoms(string srcVolumeId, string destVolumeId);
  }
}

namespace Nordelin.Core.Adapters.Models
{
  /// <summary>
  /// Use this enumeration to return a status code from an adapter call.
  /// </summary>
  public enum AdapterStatus
  {
    /// <summary>
    /// Operation successful
    /// </summary>
    Success,

    /// <summary>
    /// Operation failed
    /// </summary>
    OperationFailed,

    /// <summary>
    /// Atom not found
    /// </summary>
    NotFound,

    /// <summary>
    /// No more space left on the device
    /// </summary>
    DeviceFull,

    /// <summary>
    /// Cannot access device because it is disconnected
    /// </summary>
    Disconnected,

    /// <summary>
    /// Access denied to the device
    /// </summary>
    AccessDenied,

    /// <summary>
    /// Option not supported
    /// </summary>
    NotSupported,

    /// <summary>
    /// Adapter unsubscribed from volume due to incompatibility
    /// </summary>
    Unsubscribed,
  }
}
