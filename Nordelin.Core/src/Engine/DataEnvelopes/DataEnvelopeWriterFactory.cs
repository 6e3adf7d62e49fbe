/*
 * Maps an envelope type to a writer. Only HashEnvelopedData is handled; AuthEnvelopedData,
 * AuthEncryptedEnvelopedData or any other value throws ArgumentException.
 */
using Nordelin.Core.Engine.DataEnvelopes.Models;
using System;

namespace Nordelin.Core.Engine.DataEnvelopes
{
  public class DataEnvelopeWriterFactory
  {
    public static IDataEnvelopeWriter Create(DataEnvelopeType dataEnvelopeType)
    {
      IDataEnvelopeWriter dataEnvelopeWriter;
      switch (dataEnvelopeType)
      {
        case DataEnvelopeType.HashEnvelopedData:
          // A new writer is built on every call; the writer keeps only constants, no per-instance
          // state.
          dataEnvelopeWriter = new HashEnvelopedDataWriter();
          break;

        default:
          throw new ArgumentException(
            string.Format("Unsupported envelope type: {0}", dataEnvelopeType));
      }

      return dataEnvelopeWriter;
    }
  }
}
