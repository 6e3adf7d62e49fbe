/*
 * Converts one directory node to and from a binary control block whose hash becomes the node's
 * object ID. Create takes the name, the file and subdirectory OID lists and three timestamps, then
 * calls GraphNode.ComputeObjectId, which serializes them through CreateControlBlock and hashes the
 * bytes. Load reads a stored block back and keeps the object ID it is given instead of hashing
 * again. Both directions must use the same field order: cookie, name, last access, last write and
 * creation ticks, then each OID list after its count.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.ObjectStore.Models
{
    public class DirectoryNode : GraphNode
    {
        #region constants

        /// <summary>
        /// Written first by CreateControlBlock and checked first by Load through SerializerUtil,
        /// before any other field is read.
        /// </summary>
        public const UInt32 MAGIC_COOKIE = 0xD5D5D5D5;

        #endregion constants

        #region constructors

        /// <summary>
        /// Keeps the caller's list references rather than copies, so the in-place sort in
        /// CreateControlBlock also reorders the caller's lists.
        /// </summary>
        private DirectoryNode(string name, 
                      List<string> fileOIDList, 
                      List<string> subDirOIDList)
        {
            this.Name = name;
            this.FileOIDList = fileOIDList;
            this.SubDirOIDList = subDirOIDList;
        }

        #endregion constructors

        #region properties

        // the list of file names and OIDs are the core of the directory node
        public List<string> FileOIDList { get; private set; }

        public List<string> SubDirOIDList { get; private set; }
        

        // the attribute properties are not part of the node's object ID. they represent
        // metadata only, and are exposed to support standard FileInfo and DirectoryInfo
        // semantics
        public FileAttributes Attributes { get; set; }

        /// <summary>
        /// CreateControlBlock writes this time and the other two as ToBinary values, so they are
        /// part of the hashed bytes; Attributes is never written.
        /// </summary>
        public DateTime CreationTime { get; set; }

        public DateTime LastAccessTime { get; set; }

        public DateTime LastWriteTime { get; set; }

        public string Name { get; private set; }

        #endregion properties

        #region static methods

        /// <summary>
        /// Disposing the reader also closes the MemoryStream; any bytes after the last subdirectory
        /// OID are left unread.
        /// </summary>
        public static DirectoryNode Load(string objectId, byte[] data)
        {
            DirectoryNode dirNode;
            
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
            {
                dirNode = DirectoryNode.Load(objectId, reader);
            }
            
            return dirNode;
        }
        
        /// <summary>
        /// Reads fields in the order CreateControlBlock writes them, and bytesExtracted counts the
        /// bytes consumed, which becomes ControlBlockLength. ControlBlock stays unset and
        /// Attributes keeps its default, since neither comes from the block.
        /// </summary>
        private static DirectoryNode Load(string objectId, BinaryReader reader)
        {
            int bytesExtracted = 0;
          
            SerializerUtil.DeserializeAndVerifyMagicCookie(reader, ref bytesExtracted, MAGIC_COOKIE);

            // name    
            string nodeName = SerializerUtil.DeserializeString(reader, ref bytesExtracted);

            // ticks
            long lastAccessTimeTicks = SerializerUtil.DeserializeLong(reader, ref bytesExtracted);
            long lastWriteTimeTicks = SerializerUtil.DeserializeLong(reader, ref bytesExtracted);
            long creationTimeTicks = SerializerUtil.DeserializeLong(reader, ref bytesExtracted);

            // # of file OIDs
            int numOfFileOIDs = (int)SerializerUtil.DeserializeUInt32(reader, ref bytesExtracted);
           
            // A stored count above int.MaxValue cannot pass the int cast above as a valid
            // capacity, so reading fails with an exception instead of building a list.
            List<string> fileOIDList = new List<string>(numOfFileOIDs);

            // actual file OIDs
            for (int i = 0; i < numOfFileOIDs; i++)
            {
                fileOIDList.Add(SerializerUtil.DeserializeString(reader, ref bytesExtracted));
            }

            // # of subdirectory OIDs
            numOfFileOIDs = (int)SerializerUtil.DeserializeUInt32(reader, ref bytesExtracted);

            // The file-count variable is reused for the subdirectory count, since the file list is
            // already filled.
            List<string> subDirOIDList = new List<string>(numOfFileOIDs);

            // actual subdirectory OIDs
            for (int i = 0; i < numOfFileOIDs; i++)
            {
                subDirOIDList.Add(SerializerUtil.DeserializeString(reader, ref bytesExtracted));
            }
            
            // done - create the node

            DirectoryNode newDirNode = new DirectoryNode(nodeName, fileOIDList, subDirOIDList);
            newDirNode.ObjectId = objectId;
            // FromBinary restores the DateTimeKind that ToBinary packed in, so local and UTC times
            // come back as they were written.
            newDirNode.LastAccessTime = DateTime.FromBinary(lastAccessTimeTicks);
            newDirNode.LastWriteTime = DateTime.FromBinary(lastWriteTimeTicks);
            newDirNode.CreationTime = DateTime.FromBinary(creationTimeTicks);
            newDirNode.ControlBlockLength = bytesExtracted;

            return newDirNode;
        }
        
        protected override byte[] CreateControlBlock()
        {
            MemoryStream memoryStream = new MemoryStream();

            using (BinaryWriter writer = new BinaryWriter(memoryStream))
            {
                SerializerUtil.SerializeMagicCookie(writer, MAGIC_COOKIE);

                // name
                SerializerUtil.SerializeString(writer, this.Name);
                
                // ticks
                SerializerUtil.SerializeLong(writer, LastAccessTime.ToBinary());
                SerializerUtil.SerializeLong(writer, LastWriteTime.ToBinary());
                SerializerUtil.SerializeLong(writer, CreationTime.ToBinary());
               
                // count of and file OIDs
                this.FileOIDList.Sort();
                // Both lists are sorted just before being written, so the bytes and the hash do
                // not depend on insertion order: lists {b, a} and {a, b} give the same object ID.
                SerializerUtil.SerializeUInt32(writer, (uint)this.FileOIDList.Count);

                // the list of file OIDs
                for (int i = 0; i < this.FileOIDList.Count; i++)
                {
                    SerializerUtil.SerializeString(writer, this.FileOIDList[i]);
                }

                // count of and subdirectory OIDs
                this.SubDirOIDList.Sort();
                SerializerUtil.SerializeUInt32(writer, (uint)this.SubDirOIDList.Count);

                // the list of subdirectory OIDs
                for (int i = 0; i < this.SubDirOIDList.Count; i++)
                {
                    SerializerUtil.SerializeString(writer, this.SubDirOIDList[i]);
                }
            }

            // MemoryStream.ToArray still works after the writer has closed the stream, so it is
            // called after the using block.
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Only this path computes an ID. The timestamps must be set before ComputeObjectId,
        /// because they are serialized, and later changes do not update ObjectId or ControlBlock.
        /// </summary>
        public static DirectoryNode Create(string name,
             List<string> fileOIDList,
             List<string> subDirOIDList,
             DateTime lastAccessTime,
             DateTime lastWriteTime,
             DateTime creationTime)
        {
            DirectoryNode dirNode = new DirectoryNode(name, fileOIDList, subDirOIDList);
            dirNode.LastAccessTime = lastAccessTime;
            dirNode.LastWriteTime = lastWriteTime;
            dirNode.CreationTime = creationTime;            
            dirNode.ComputeObjectId();

            return dirNode;
        }

        #endregion static methods
    }
}
