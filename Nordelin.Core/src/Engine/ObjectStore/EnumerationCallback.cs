/*
 * Called with a node, its object id, parent id and path while an object tree is enumerated.
 */
namespace Nordelin.Core.Engine.ObjectStore
{
  using Nordelin.Core.Engine.ObjectStore.Models;

  public delegate bool EnumerationCallback(
    string parentOID,
    string objectId,
    string path,
    GraphNode node);
}
