namespace Nordelin.Core.Engine.FileSystem.Models
{
  /// <summary>
  /// File node status
  /// </summary>
  public enum FileNodeCloudHealth
  {
    /// <summary>
    /// If file node is not available in the cloud, then it can only be found in the local cache
    /// </summary>
    Unavailable,

    /// <summary>
    /// File node and data are both available in the cloud
    /// </summary>
    Available,

    /// <summary>
    /// File node and data are both available in the cloud, but need the atom data to be re-synced for
    /// the desired tier
    /// </summary>
    SyncRequired
  }
}
