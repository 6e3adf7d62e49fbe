/*
 * Hands out a data envelope reader: every overload, whether given atom info, an atom path, a
 * catalog or a raw buffer, returns a new HashEnvelopedDataReader without reading its argument.
 */
using Nordelin.Core.Engine.AtomRepository.Models;

namespace Nordelin.Core.Engine.DataEnvelopes
{
    public class DataEnvelopeReaderFactory
    {
        public static IDataEnvelopeReader Create(AtomInfo atomInfo)
        {
            return new HashEnvelopedDataReader();
        }

        public static IDataEnvelopeReader CreateFromAtomPath(string atomPath)
        {
            return new HashEnvelopedDataReader();
        }

        public static IDataEnvelopeReader Create(AtomCatalog catalog)
        {
            return new HashEnvelopedDataReader();
        }

        public static IDataEnvelopeReader Create(byte[] buffer)
        {
            return new HashEnvelopedDataReader();
        }
    }
}
