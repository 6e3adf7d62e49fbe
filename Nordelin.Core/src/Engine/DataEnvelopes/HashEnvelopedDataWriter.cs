/*
 * Builds the stored byte form of an atom. It optionally compresses the first AtomSize bytes,
 * builds a header of the compression flag, the serialized AtomInfo and the atom id, hashes that
 * header, then writes cookie, header hash, header and data in that order. HashEnvelopedDataReader
 * reads the same layout back, so any change to the order or fields here must be matched there.
 */
using Nordelin.Core.Engine.AtomRepository.Models;
using Nordelin.Core.EventLog;
using Nordelin.Core.Util;
using System;
using System.IO;

namespace Nordelin.Core.Engine.DataEnvelopes
{
  public class HashEnvelopedDataWriter : IDataEnvelopeWriter
  {
    public const UInt32 MagicCookie = 0xE1E1C2C2;

    /// <summary>
    /// Only a starting capacity; the MemoryStream grows if a header is larger.
    /// </summary>
    private const int _defaultHeaderMemoryStreamSizeCapacity = 512;

    #region IDataEnvelopeWriter Members

    public void WriteAtom(byte[] data, AtomInfo atomInfo, bool compress, out byte[] atomData)
    {
      // Capacity is the data length plus 1024 bytes of room for the cookie, hash and header; the
      // stream still grows if more is needed.
      using (MemoryStream ms = new MemoryStream(data.Length + (1*1024)))
      {
        WriteAtomInternal(data, atomInfo, compress, ms);
        // WriteAtomInternal's BinaryWriter has already closed this stream, but
        // MemoryStream.ToArray still works on a closed stream.
        atomData = ms.ToArray();
      }
    }

    #endregion

    private static void WriteAtomInternal(
      byte[] data,
      AtomInfo atomInfo,
      bool compress,
      Stream outStream)
    {
      // Data may be longer than AtomSize, since only its first AtomSize bytes are used; a shorter
      // array is rejected.
      if (data.Length < atomInfo.AtomSize)
      {
        throw new ArgumentException(string.Format("Atom size is bigger than data: {0} > {1}", atomInfo.AtomSize, data.Length));
      }

      byte[] dataToWrite;
      int dataLength;
      if (compress)
      {
        try
        {
          // Attempt to compress the data
          dataToWrite = CompressionUtil.Compress(data, 0, atomInfo.AtomSize);
          dataLength = dataToWrite.Length;
          // Example: AtomSize 100 compressing to 110 bytes falls back to the 100 raw bytes with
          // the flag cleared, so the header never claims compression for raw data.
          if (dataLength > atomInfo.AtomSize)
          {
            // If compressed, data size is greater, then need to use original
            HeliumEventLog.Instance.Trace("Compression is bigger, using uncompressed");
            dataToWrite = data;
            dataLength = atomInfo.AtomSize;
            compress = false;
          }
        }
        catch (OutOfMemoryException)
        {
          // Running out of memory while compressing falls back to the raw data instead of failing
          // the write.
          dataToWrite = data;
          dataLength = atomInfo.AtomSize;
          compress = false;
        }
      }
      else
      {
        dataToWrite = data;
        dataLength = atomInfo.AtomSize;
      }

      // Create header
      var header = CreateHeader(atomInfo, atomInfo.AtomId, compress);

      // Compute hash of header
      var headerHash = CryptoUtil.ComputeHashAsByteArray(header);

      // Write data according to format
      using (BinaryWriter wtr = new BinaryWriter(outStream))
      {
        SerializerUtil.SerializeMagicCookie(wtr, MagicCookie);
        SerializerUtil.SerializeByteArray(wtr, headerHash);
        SerializerUtil.SerializeByteArray(wtr, header);
        // Writes only dataLength bytes, so raw data longer than AtomSize is cut to AtomSize.
        SerializerUtil.SerializeByteArray(wtr, dataToWrite, dataLength);
      }
    }

    /// <summary>
    /// Create data envelope header
    /// </summary>
    /// <param name="atomInfo">atom info</param>
    /// <param name="dataHash">hash of decrypted data</param>
    /// <param name="isCompressed">true if data bytes are compressed</param>
    private static byte[] CreateHeader(AtomInfo atomInfo, string dataHash, bool isCompressed)
    {
      byte[] buffer;
      using (var ms = new MemoryStream(_defaultHeaderMemoryStreamSizeCapacity))
      {
        using (var wtr = new BinaryWriter(ms))
        {
          SerializerUtil.SerializeBoolean(wtr, isCompressed);
          atomInfo.Serialize(wtr);
          SerializerUtil.SerializeString(wtr, dataHash);
        }
        buffer = ms.ToArray();
      }

      return buffer;
    }
  }
}
