/*
 * Wraps DeflateStream to compress a byte range into a new array, and to inflate a buffer back into
 * an array of known size. The caller must keep the original length, because Decompress needs it to
 * size its output.
 */
using System.IO;
using System.IO.Compression;

namespace Nordelin.Core.Util
{
    public static class CompressionUtil
    {
        public static byte[] Compress(byte[] buffer, int offset, int length)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable, and the DeflateStream must be disposed
                // before ToArray so that its final block is flushed.
                using (var def = new DeflateStream(ms, CompressionMode.Compress, true))
                {
                    def.Write(buffer, offset, length);
                }
                return ms.ToArray();
            }
        }

        public static byte[] Decompress(byte[] compressedBuffer, int decompressedSize)
        {
            var ret = new byte[decompressedSize];
            using (var ms = new MemoryStream(compressedBuffer))
            {
                using (var def = new DeflateStream(ms, CompressionMode.Decompress, true))
                {
                    int total = 0;
                    int read;
                    // Read may return fewer bytes than asked, so the loop continues until the
                    // array is full or the stream ends. If the data is shorter, the rest of the
                    // array stays zero; any extra data is left unread.
                    while (total < ret.Length && (read = def.Read(ret, total, ret.Length - total)) > 0)
                    {
                        total += read;
                    }
                }
            }
            return ret;
        }
    }
}
