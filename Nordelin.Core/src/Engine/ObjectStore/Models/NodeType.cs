/*
 * Integer codes for the four kinds of stored object, numbered zero to three.
 */
namespace Nordelin.Core.Engine.ObjectStore.Models
{
    public class NodeType
    {
        public const int CommitNode = 0;
        public const int DirectoryNode = 1;
        public const int FileNode = 2;
        public const int FileBlockData = 3;
    }
}
