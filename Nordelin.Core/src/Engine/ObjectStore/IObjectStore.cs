using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Engine.ObjectStore.Models;
using System.Collections.Generic;

namespace Nordelin.Core.Engine.ObjectStore
{
  public interface IObjectStore
  {
    /// <summary>
    /// Get the most recent revision 
    /// </summary>
    /// <returns>null if there is no revision history; else the revision descriptor</returns>
    RevisionDescription GetMostRecentRevision();

    /// <summary>
    /// Get the history of available revisions
    /// </summary>
    List<RevisionDescription> GetRevisionHistory();

    /// <summary>
    /// maxTier caps the reliability tier the node is written to.
    /// </summary>
    bool WriteNode(GraphNode node, int maxTier);

    CommitNode LoadCommitNode(string oid);

    DirectoryNode LoadDirectoryNode(string oid);

    FileNode LoadFileNode(string oid);

    CommitNode LoadCommitNode(string objectId, byte[] data);

    DirectoryNode LoadDirectoryNode(string objectId, byte[] data);

    FileNode LoadFileNode(string objectId, byte[] data);

    bool ObjectExists(string objectId);

    /// <summary>
    /// Walks the tree below rootDirectoryOID and passes each node to nodeCallback.
    /// </summary>
    void EnumerateObjectTree(string rootDirectoryOID, EnumerationCallback nodeCallback);
  }
}
