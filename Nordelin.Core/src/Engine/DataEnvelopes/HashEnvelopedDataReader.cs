/*
 * Reads back the layout HashEnvelopedDataWriter produces: a magic cookie, a hash of the header,
 * the header bytes, then the data buffer, taken from the stream in that order. Both load methods
 * recompute the header's hash and pass it with the stored one to CryptoUtil.VerifyHash before
 * ReadHeader parses the header. LoadAtom also decompresses when the header's flag is set, checks
 * the length against AtomSize, and compares a hash of the data with the string kept in the header.
 * UnpackAtomData runs LoadAtom over one file and writes the recovered bytes to another.
 */
namespace Nordelin.Core.Engine.DataEnvelopes
{
  using Nordelin.Core.Engine.AtomRepository.Models;
  using Nordelin.Core.EventLog;
  using Nordelin.Core.Util;
  using System;
  using System.IO;

  public class HashEnvelopedDataReader : IDataEnvelopeReader
  {
    /// <summary>
    /// Must equal HashEnvelopedDataWriter.MagicCookie, since both sides pass their own constant to
    /// the serializer.
    /// </summary>
    public const UInt32 MagicCookie = 0xE1E1C2C2;

    #region IDataEnvelopeReader Members

    /// <summary>
    /// Stops after the header, leaving the data buffer unread on the stream; the compression flag
    /// and data hash are parsed but dropped, and no data check is made.
    /// </summary>
    public void LoadAtomInfo(BinaryReader reader, out AtomInfo atomInfo)
    {
      // Deserialize and verify until we get to the MagicCookie
      int bytesRead = 0;
      SerializerUtil.DeserializeAndVerifyMagicCookie(reader, ref bytesRead, MagicCookie);

      // Deserialize buffers
      byte[] signedHeaderHash = SerializerUtil.DeserializeByteArray(reader, ref bytesRead);
      byte[] header = SerializerUtil.DeserializeByteArray(reader, ref bytesRead);
      bool isCompressed;

      // Verify header signature
      byte[] headerHash = CryptoUtil.ComputeHashAsByteArray(header);
      // The header hash check runs before ReadHeader trusts the header bytes.
      CryptoUtil.VerifyHash(signedHeaderHash, headerHash);

      string decryptedDataHash;
      ReadHeader(header, out atomInfo, out decryptedDataHash, out isCompressed);
    }

    public void LoadAtom(BinaryReader reader, out AtomInfo atomInfo, out byte[] data)
    {
      // Deserialize and verify until we get to the MagicCookie
      int bytesRead = 0;
      SerializerUtil.DeserializeAndVerifyMagicCookie(reader, ref bytesRead, MagicCookie);

      // Deserialize buffers
      byte[] signedHeaderHash = SerializerUtil.DeserializeByteArray(reader, ref bytesRead);
      byte[] header = SerializerUtil.DeserializeByteArray(reader, ref bytesRead);

      // Verify header signature
      byte[] headerHash = CryptoUtil.ComputeHashAsByteArray(header);
      CryptoUtil.VerifyHash(signedHeaderHash, headerHash);

      string decryptedDataHash;
      bool isCompressed;
      // The data buffer comes right after the header in the stream, so it is read here; ReadHeader
      // only parses the header array, so calling it afterwards does not move the stream.
      byte[] dataBuffer = SerializerUtil.DeserializeByteArray(reader, ref bytesRead);
      ReadHeader(header, out atomInfo, out decryptedDataHash, out isCompressed);

      // A compressed buffer is expanded with AtomSize as the expected length; an uncompressed one
      // is used as read.
      if (isCompressed)
        data = CompressionUtil.Decompress(dataBuffer, atomInfo.AtomSize);
      else
        data = dataBuffer;

      string errorMessage;
      // Catches a stored or decompressed length that differs from AtomSize; the message is logged
      // before HeliumException is thrown.
      if (data.Length != atomInfo.AtomSize)
      {
        errorMessage = string.Format("read data length != atom size: {0} != {1}", data.Length, atomInfo.AtomSize);
        HeliumEventLog.Instance.Error(errorMessage);
        throw new HeliumException(errorMessage);
      }

      // Remove prepended "commit" string when testing compressed commit node atom hashes
      if (decryptedDataHash.StartsWith("commit"))
      {
        decryptedDataHash = decryptedDataHash.Substring("commit".Length);
      }

      // Verify decrypted data hash matches contained hash
      string computedDataHash = CryptoUtil.ComputeHashAsHexString(data, 0, atomInfo.AtomSize);
      CryptoUtil.VerifyHash(decryptedDataHash, computedDataHash);
    }

    #endregion

    #region IDataEnvelopeReader Members

    /// <summary>
    /// The destination is created before the source is opened, so File.Create makes or empties that
    /// file even when reading the source then fails.
    /// </summary>
    public void UnpackAtomData(string atomSrcPath, string destFilePath)
    {
      using (FileStream destAtomStream = File.Create(destFilePath))
      {
        using (FileStream finalAtomStream = File.OpenRead(atomSrcPath))
        {
          using (BinaryReader rdr = new BinaryReader(finalAtomStream))
          {
            AtomInfo atomInfo;
            byte[] atomData;
            LoadAtom(rdr, out atomInfo, out atomData);
            destAtomStream.Write(atomData, 0, atomData.Length);
          }
        }
      }
    }

    #endregion

    /// <summary>
    /// Read data envelope header from BinaryReader stream
    /// </summary>
    private static void ReadHeader(byte[] header, out AtomInfo atomInfo, out string dataHash, out bool isCompressed)
    {
      int bytesRead = 0;
      using (var ms = new MemoryStream(header))
      {
        using (var rdr = new BinaryReader(ms))
        {
          // Field order must match CreateHeader in the writer: compression flag, AtomInfo, then
          // the hash string.
          isCompressed = SerializerUtil.DeserializeBoolean(rdr, ref bytesRead);
          atomInfo = AtomInfo.Load(rdr, ref bytesRead);
          dataHash = SerializerUtil.DeserializeString(rdr, ref bytesRead);
        }
      }
    }
  }
}
