/*
 * Represents a stored file entry as a graph node. Create builds one from file metadata and an
 * AtomCatalog, then computes its object id. CreateControlBlock writes the fields to a byte array,
 * and Load reads that same layout back. Both must handle the fields in the same order: cookie,
 * parent id, name, the three timestamps, size, then the catalog. Otherwise a stored node decodes
 * into the wrong fields.
 */
using System;
using System.IO;
using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.ObjectStore.Models
{
    public class FileNode : GraphNode
    {
        /// <summary>
        /// Written first in every control block, and checked by Load through
        /// DeserializeAndVerifyMagicCookie before any field is read.
        /// </summary>
        public const uint MAGIC_COOKIE = 0xA5A5A5A5;

        public string ParentId { get; set; }

        public string FileName { get; set; }

        public FileAttributes Attributes { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime LastAccessTime { get; set; }

        public DateTime LastWriteTime { get; set; }

        public AtomCatalog Catalog { get; private set; }

        /// <summary>
        /// Reads through to the catalog, so it throws NullReferenceException on a node whose
        /// Catalog was never set.
        /// </summary>
        public string FileHash
        {
            get { return Catalog.CatalogHash; }
        }

        public long FileSize { get; private set; }

        public static FileNode Create(string parentId, string fileName, long fileSize, DateTime lastAccessTime,
            DateTime lastWriteTime, DateTime creationTime, AtomCatalog catalog)
        {
            var fileNode = new FileNode
                               {
                                   Catalog = catalog,
                                   FileName = fileName,
                                   ParentId = parentId,
                                   FileSize = fileSize,
                                   LastAccessTime = lastAccessTime,
                                   LastWriteTime = lastWriteTime,
                                   CreationTime = creationTime
                               };
            // Called after the initializer, so every field is assigned when the id is computed.
            fileNode.ComputeObjectId();

            return fileNode;
        }

        public static FileNode Load(string objectId, byte[] data)
        {
            FileNode ret;
            var ms = new MemoryStream(data);
            using (var reader = new BinaryReader(ms))
            {
                // Each Deserialize call advances this ref counter, and its final value is kept as
                // ControlBlockLength.
                int serializerIndex = 0;
                SerializerUtil.DeserializeAndVerifyMagicCookie(reader, ref serializerIndex, MAGIC_COOKIE);
                ret = new FileNode();
                ret.ParentId = SerializerUtil.DeserializeString(reader, ref serializerIndex);
                ret.FileName = SerializerUtil.DeserializeString(reader, ref serializerIndex);
                // FromBinary reverses the ToBinary encoding used in CreateControlBlock, so each
                // timestamp gets back its DateTimeKind along with its ticks.
                ret.LastAccessTime = DateTime.FromBinary(SerializerUtil.DeserializeLong(reader, ref serializerIndex));
                ret.LastWriteTime = DateTime.FromBinary(SerializerUtil.DeserializeLong(reader, ref serializerIndex));
                ret.CreationTime = DateTime.FromBinary(SerializerUtil.DeserializeLong(reader, ref serializerIndex));
                ret.FileSize = SerializerUtil.DeserializeLong(reader, ref serializerIndex);
                ret.Catalog = AtomCatalog.Load(reader, ref serializerIndex);
                // The id comes from the caller and is not recomputed from the decoded fields.
                ret.ObjectId = objectId;
                ret.ControlBlockLength = serializerIndex;
            }
            return ret;
        }

        protected override byte[] CreateControlBlock()
        {
            var ms = new MemoryStream();
            // Disposing the writer also closes the MemoryStream, but ToArray still works on a
            // closed MemoryStream, so the bytes can be taken after the using block.
            using (var writer = new BinaryWriter(ms))
            {
                SerializerUtil.SerializeMagicCookie(writer, MAGIC_COOKIE);
                SerializerUtil.SerializeString(writer, ParentId);
                SerializerUtil.SerializeString(writer, FileName);
                SerializerUtil.SerializeLong(writer, LastAccessTime.ToBinary());
                SerializerUtil.SerializeLong(writer, LastWriteTime.ToBinary());
                SerializerUtil.SerializeLong(writer, CreationTime.ToBinary());
                SerializerUtil.SerializeLong(writer, FileSize);
                Catalog.Serialize(writer);
            }
            
            return ms.ToArray();
        }
    }
}
