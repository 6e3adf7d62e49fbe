namespace Nordelin.Core.Engine.FileSystem.Models
{
  /// <summary>
  /// Where a file node stands relative to the local cache and the cloud.
  /// </summary>
  public enum FileNodeLocalState
  {
    /// <summary>
    /// Cached file node, but could also be stored in the cloud
    /// </summary>
    Unmodified,

    /// <summary>
    /// File node is only in the cloud and not cached locally
    /// </summary>
    Cloud,

    /// <summary>
    /// File node has been locally deleted
    /// </summary>
    Deleted,

    /// <summary>
    /// File node is locally modified
    /// </summary>
    Modified,

    /// <summary>
    /// New file is added to the file system locally
    /// </summary>
    Added,

    /// <summary>
    /// File node is locally moved to a new directory
    /// </summary>
    Moved
  }
}
