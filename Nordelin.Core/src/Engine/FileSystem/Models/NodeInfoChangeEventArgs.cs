using System;

namespace Nordelin.Core.Engine.FileSystem.Models
{
    /// <summary>
    /// Raised on FileSystemController.NodeChangeEvents with the changed node and its path on disk.
    /// </summary>
    public class NodeInfoChangeEventArgs : EventArgs
    {
        public NodeInfoChangeEventArgs(FileSystemNodeInfoBase nodeInfo, string path)
        {
            NodeInfo = nodeInfo;
            Path = path;
        }

        public FileSystemNodeInfoBase NodeInfo { get; private set; }
        public string Path { get; private set; }
    }
}
