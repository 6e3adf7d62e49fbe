namespace Nordelin.Core.Engine.Processors.Models
{
    public class CommitRequest : CloudActionRequest
    {
        /// <summary>
        /// Set for deletions and unchanged moves: the existing atoms are redistributed and the file
        /// is not read again.
        /// </summary>
        public readonly bool SyncOnly;

        /// <summary>
        /// The object id of the previous version of the file, which becomes the new FileNode's
        /// ParentId; empty for a new file.
        /// </summary>
        public readonly string FileNodeParentId;

        public CommitRequest(string path, string parentId, string objectId, bool isDirectory, bool syncOnly)
            : base(path, parentId, objectId, isDirectory)
        {
            SyncOnly = syncOnly;
        }

        public CommitRequest(string fileNodeParentId, string destPath, string parentId, string objectId, bool isDirectory)
            : base(destPath, parentId, objectId, isDirectory)
        {
            FileNodeParentId = fileNodeParentId;
        }
    }
}
