/*
 * Tells the two kinds of graph node apart: directory or file.
 */
namespace Nordelin.Core.Engine.FileSystem.Models
{
  public enum GraphNodeTypes
  {
    DirectoryNode,
    FileNode
  }
}
