/*
 * Contract for turning atom bytes and their info into a stored envelope, returned through
 * atomData.
 */
using Nordelin.Core.Engine.AtomRepository.Models;

namespace Nordelin.Core.Engine.DataEnvelopes
{
  public interface IDataEnvelopeWriter
  {
    void WriteAtom(byte[] buffer, AtomInfo atomInfo, bool compress, out byte[] atomData);
  }
}
