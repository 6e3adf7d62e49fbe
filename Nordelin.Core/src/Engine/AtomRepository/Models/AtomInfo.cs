using System.IO;
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.AtomRepository.Models
{
    /// <summary>
    /// Header written in front of each stored piece, which lets a reader confirm the data belongs
    /// to a volume before trusting its size and type.
    /// </summary>
    public class AtomInfo
    {
        public AtomInfo(string atomId, int size, int atomType)
        {
            AtomId = atomId;
            AtomSize = size;
            AtomType = atomType;
        }

        //Magic cookie is for atoms to identify themselves as belonging to a cloudport volume
        //and not some other random file being accidentally tossed in there.
        public const uint MagicCookie = 0xAAAABBBB;

        public int AtomSize { get; private set; }
        public int AtomType { get; private set; }
        public string AtomId { get; private set; }

        /// <summary>
        /// Serializes the atom info object to a binary writer.
        /// </summary>
        /// <param name="writer"></param>
        public void Serialize(BinaryWriter writer)
        {
            // The field order here must match Load exactly: marker, size, type, id.
            SerializerUtil.SerializeMagicCookie(writer, MagicCookie);
            SerializerUtil.SerializeInt32(writer, AtomSize);
            SerializerUtil.SerializeInt32(writer, AtomType);
            SerializerUtil.SerializeString(writer, AtomId);
        }

        /// <summary>
        /// Loads an atom info object from the supplied reader.
        /// </summary>
        /// <param name="reader">the binary reader</param>
        /// <param name="bytesRead">byte count of how far this reader reads. This should be set to zero before calling this method if this is the first time it is being used.</param>
        /// <returns></returns>
        public static AtomInfo Load(BinaryReader reader, ref int bytesRead)
        {
            SerializerUtil.DeserializeAndVerifyMagicCookie(reader, ref bytesRead, MagicCookie);
            var atomSize = SerializerUtil.DeserializeInt32(reader, ref bytesRead);
            var atomType = SerializerUtil.DeserializeInt32(reader, ref bytesRead);
            var id = SerializerUtil.DeserializeString(reader, ref bytesRead);

            // The constructor takes the id first, unlike the order the fields are read in.
            return new AtomInfo(id, atomSize, atomType);
        }
    }
}
