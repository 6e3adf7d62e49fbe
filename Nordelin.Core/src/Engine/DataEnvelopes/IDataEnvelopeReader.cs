/*
 * Contract for reading an atom envelope back, either as the full atom, as its info alone, or as a
 * file-to-file unpack of the data.
 */
namespace Nordelin.Core.Engine.DataEnvelopes
{
  using System.IO;
  using Nordelin.Core.Engine.AtomRepository.Models;

  public interface IDataEnvelopeReader
  {
    void LoadAtom(BinaryReader reader, out AtomInfo atomInfo, out byte[] data);

    void LoadAtomInfo(BinaryReader reader, out AtomInfo atomInfo);

    void UnpackAtomData(string atomSrcPath, string destFilePath);
  }
}
