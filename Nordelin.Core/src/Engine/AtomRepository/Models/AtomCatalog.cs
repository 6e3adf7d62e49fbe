using System.Collections.Generic;
using System.IO;
using Nordelin.Core.Util;

namespace Nordelin.Core.Engine.AtomRepository.Models
{
    //a text file whose name is the catalog hash, containing the atom hash list for all
    //atoms in the repository (with sizes, and atomblocksize). Tightly tied in with a cosent hashtable space assignment node in DHT
    //(DHT has atomBlockSize, and Catalog Hash, but not the list of Atoms)
    public class AtomCatalog
    {
        /// <summary>
        /// Written first and checked first on load so a stream that is not a catalog is rejected
        /// before any field is read.
        /// </summary>
        public const uint MagicCookie = 0xFEFEFEFE;

        public AtomCatalog(string catalogHash, AtomInfo[] atoms, int atomBlockSize)
        {
            CatalogHash = catalogHash;
            AtomBlockSize = atomBlockSize;
            Atoms = atoms;
        }

        public int AtomBlockSize { get; private set; }
        public AtomInfo[] Atoms { get; private set; }
        public string CatalogHash { get; private set; }

        /// <summary>
        /// Field order here is the on-disk format and must match Load: cookie, block size, hash,
        /// atom count, then each atom.
        /// </summary>
        public void Serialize(BinaryWriter writer)
        {
            SerializerUtil.SerializeMagicCookie(writer, MagicCookie);
            SerializerUtil.SerializeInt32(writer, AtomBlockSize);
            SerializerUtil.SerializeString(writer, CatalogHash);
            SerializerUtil.SerializeInt32(writer, Atoms.Length);

            for (var i = 0; i < Atoms.Length; i++)
            {
                Atoms[i].Serialize(writer);
            }
        }

        /// <summary>
        /// bytesRead is advanced by each field read, so callers can track their position in a
        /// larger stream.
        /// </summary>
        public static AtomCatalog Load(BinaryReader reader, ref int bytesRead)
        {
            SerializerUtil.DeserializeAndVerifyMagicCookie(reader, ref bytesRead, MagicCookie);
            var atomBlockSize = SerializerUtil.DeserializeInt32(reader, ref bytesRead);
            var catalogHash = SerializerUtil.DeserializeString(reader, ref bytesRead);
            var atomsLength = SerializerUtil.DeserializeInt32(reader, ref bytesRead);
            // A negative count would otherwise skip the loop silently and yield an empty catalog
            // from corrupt data.
            if (atomsLength < 0)
            {
                throw new InvalidDataException("Invalid atom count in catalog.");
            }

            //grow the list as atoms are actually read so the declared count alone cannot force a large allocation
            var atoms = new List<AtomInfo>();
            for (var i = 0; i < atomsLength; i++)
            {
                atoms.Add(AtomInfo.Load(reader, ref bytesRead));
            }

            return new AtomCatalog(catalogHash, atoms.ToArray(), atomBlockSize);
        }
    }
}
