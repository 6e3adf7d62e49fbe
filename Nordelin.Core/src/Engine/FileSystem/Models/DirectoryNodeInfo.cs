/*
 * Models a directory node; it adds nothing to its base class.
 */
namespace Nordelin.Core.Engine.FileSystem.Models
{
    public class DirectoryNodeInfo : FileSystemNodeInfoBase
    {
    }
}
