/*
 * Extends a cloud action request with the id of the object whose content is retrieved.
 */
namespace Nordelin.Core.Engine.Processors.Models
{
    public class ExportRequest : CloudActionRequest
    {
        public readonly string RetrieveObjectId;

        public ExportRequest(string path, string parentId, string objectId, bool isDirectory) : base(path, parentId, objectId, isDirectory)
        {
            RetrieveObjectId = objectId;
        }

        /// <summary>
        /// The id to retrieve may differ from objectId here, whereas the other overload uses
        /// objectId for both.
        /// </summary>
        public ExportRequest(string retrieveObjectId, string path, string parentId, string objectId, bool isDirectory) : base(path, parentId, objectId, isDirectory)
        {
            RetrieveObjectId = retrieveObjectId;
        }
    }
}
