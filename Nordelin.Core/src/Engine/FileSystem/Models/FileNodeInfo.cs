/*
 * Adds a FileNode reference to the shared node-info base; the property has no checks.
 */
using Nordelin.Core.Engine.ObjectStore.Models;

namespace Nordelin.Core.Engine.FileSystem.Models
{
  public class FileNodeInfo : FileSystemNodeInfoBase
  {
    public FileNode FileNode
    {
      get;
      set;
    }
  }
}
