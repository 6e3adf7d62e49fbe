namespace Nordelin.Core.Engine.Processors.Models
{
    /// <summary>
    /// One unit of work for a cloud action queue: a node, where it lives on disk and how far its
    /// processing has come.
    /// </summary>
    public class CloudActionRequest
    {
        public CloudActionRequest(string path, string parentId, string objectId, bool isDirectory)
        {
            Path = path;
            ParentId = parentId;
            ObjectId = objectId;
            IsDirectory = isDirectory;
        }

        public string Path { get; set; }
        public string ParentId { get; private set; }
        public string ObjectId { get; set; }
        public bool IsDirectory { get; private set; }

        public bool Complete { get; set; }
        public bool Status { get; set; }

        /// <summary>
        /// A fraction from 0 to 1.
        /// </summary>
        public double Progress { get; set; }

        public bool HavePath
        {
            get { return !string.IsNullOrEmpty(Path); }
        }

        public bool HaveObjectId
        {
            get { return !string.IsNullOrEmpty(ObjectId); }
        }
    }
}
