/*
 * Immutable sync job built on the base request's path, ids and directory flag. It adds readonly
 * minimum and maximum tiers for graph nodes and for file data, a flag for including file data, and
 * a callback that takes the request itself, all set once in the constructor.
 */
using System;

namespace Nordelin.Core.Engine.Processors.Models
{
  public class SyncRequest : CloudActionRequest
  {
    public readonly int GraphNodeMinTier;
    public readonly int GraphNodeMaxTier;
    public readonly int FileDataMinTier;
    public readonly int FileDataMaxTier;
    public readonly bool IncludeFileData;
    /// <summary>
    /// Typed on SyncRequest so a handler can pass this same request back; the constructor does not
    /// check it for null.
    /// </summary>
    public readonly Action<SyncRequest> Callback;

    public SyncRequest(
      string path,
      string parentId,
      string objectId,
      bool isDirectory,
      int graphNodeMinTier,
      int graphNodeMaxTier,
      int fileDataMinTier,
      int fileDataMaxTier,
      bool includeFileData,
      Action<SyncRequest> callback)
      : base(path, parentId, objectId, isDirectory)
    {
      this.GraphNodeMinTier = graphNodeMinTier;
      this.GraphNodeMaxTier = graphNodeMaxTier;
      this.FileDataMinTier = fileDataMinTier;
      this.FileDataMaxTier = fileDataMaxTier;
      this.IncludeFileData = includeFileData;
      this.Callback = callback;
    }
  }
}
