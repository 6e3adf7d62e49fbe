/*
 * Writes and reads values in a length-prefixed binary form: every value, even a fixed-size number,
 * goes out as a 4-byte length followed by its bytes. The readers add the bytes they consume to a
 * counter supplied by the caller, so a caller can track its offset through a record. The XML
 * helpers round-trip objects through XmlSerializer with one shared default namespace, and an
 * exception type for malformed XML is declared alongside.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Nordelin.Core.Engine;

namespace Nordelin.Core.Util
{
    public class SerializerUtil
    {

        public static void SerializeByteArray(BinaryWriter writer, byte[] data)
        {
            SerializeByteArray(writer, data, data.Length);
        }

        /// <summary>
        /// Only the first dataLength bytes are written, so dataLength must not exceed data.Length.
        /// </summary>
        public static void SerializeByteArray(BinaryWriter writer, byte[] data, int dataLength)
        {
            writer.Write(dataLength);
            writer.Write(data, 0, dataLength);
        }

        /// <summary>
        /// ReadBytes can return fewer bytes at the end of the stream, so the counter adds the bytes
        /// actually read plus 4 for the prefix. A negative stored length throws.
        /// </summary>
        public static byte[] DeserializeByteArray(BinaryReader reader, ref int bytesRead)
        {
            var readLength = reader.ReadInt32();

            var retData = reader.ReadBytes(readLength);
            bytesRead += sizeof(int) + retData.Length;

            return retData;
        }

        /// <summary>
        /// Takes 12 bytes on the stream: a prefix holding 8, then the 8 value bytes in the
        /// machine's byte order from BitConverter.
        /// </summary>
        public static void SerializeLong(BinaryWriter writer, Int64 value)
        {
            SerializeByteArray(writer, BitConverter.GetBytes(value));
        }

        public static Int64 DeserializeLong(BinaryReader reader, ref int bytesRead)
        {
            return BitConverter.ToInt64(DeserializeByteArray(reader, ref bytesRead), 0);
        }

        /// <summary>
        /// A bool takes 5 bytes: the 4-byte prefix and one value byte.
        /// </summary>
        public static void SerializeBoolean(BinaryWriter writer, bool value)
        {
            SerializeByteArray(writer, BitConverter.GetBytes(value));
        }

        public static bool DeserializeBoolean(BinaryReader reader, ref int bytesRead)
        {
            return BitConverter.ToBoolean(DeserializeByteArray(reader, ref bytesRead), 0);
        }

        public static void SerializeInt32(BinaryWriter writer, int value)
        {
            SerializeByteArray(writer, BitConverter.GetBytes(value));
        }

        public static int DeserializeInt32(BinaryReader reader, ref int bytesRead)
        {
            return BitConverter.ToInt32(DeserializeByteArray(reader, ref bytesRead), 0);
        }

        public static void SerializeUInt32(BinaryWriter writer, uint value)
        {
            SerializeByteArray(writer, BitConverter.GetBytes(value));
        }

        public static uint DeserializeUInt32(BinaryReader reader, ref int bytesRead)
        {
            return BitConverter.ToUInt32(DeserializeByteArray(reader, ref bytesRead), 0);
        }

        /// <summary>
        /// Null is written as an empty string, so it reads back as "" rather than null. For "héllo"
        /// the UTF-8 payload is 6 bytes, so 10 bytes are written.
        /// </summary>
        public static void SerializeString(BinaryWriter writer, string s)
        {
            SerializeByteArray(writer, Encoding.UTF8.GetBytes(s ?? string.Empty));
        }
        public static string DeserializeString(BinaryReader reader, ref int bytesRead)
        {
            return Encoding.UTF8.GetString(DeserializeByteArray(reader, ref bytesRead));
        }

        /// <summary>
        /// Stored as a Windows file time in UTC; local times are converted first, and dates before
        /// 1601 throw. The reader returns a value of kind Utc.
        /// </summary>
        public static void SerializeDateTime(BinaryWriter writer, DateTime dateTime)
        {
            SerializeLong(writer, dateTime.ToFileTimeUtc());
        }

        public static DateTime DeserializeDateTime(BinaryReader reader, ref int bytesRead)
        {
            return DateTime.FromFileTimeUtc(DeserializeLong(reader, ref bytesRead));
        }

        public static void SerializeMagicCookie(BinaryWriter writer, uint magicCookie)
        {
            SerializeUInt32(writer, magicCookie);
        }

        public static uint DeserializeMagicCookie(BinaryReader reader, ref int bytesRead)
        {
            return DeserializeUInt32(reader, ref bytesRead);
        }

        /// <summary>
        /// On a mismatch a plain Exception is thrown after the 8 bytes have already been counted in
        /// bytesRead.
        /// </summary>
        public static void DeserializeAndVerifyMagicCookie(BinaryReader reader, ref int bytesRead, uint expectedMagicCookie)
        {
            var magicCookie = DeserializeUInt32(reader, ref bytesRead);
            if (magicCookie != expectedMagicCookie)
            {
                throw new Exception("Invalid Magic Cookie");
            }
        }

        /// <summary>
        /// This is a convenience method for serializing an object to XML.
        /// </summary>
        /// <typeparam name="T">The type of object to serialize</typeparam>
        /// <param name="obj">The object to serialize.</param>
        /// <returns>A string containing the object serialized as XML.</returns>
        public static string SerializeToXml<T>(T obj)
        {
            // The reader below uses the same default namespace, so the XML reads back.
            var s = new XmlSerializer(typeof(T), "http://www.vendor.example/doc/2010-02-17/");
            string result;
            using (var sw = new StringWriter())
            {
                s.Serialize(sw, obj);
                result = sw.ToString();
            }
            return result;
        }

        /// <summary>
        /// This is a convenience method for deserializing an object from XML.
        /// </summary>
        /// <typeparam name="T">The type of object to deserialize.</typeparam>
        /// <param name="xml">The XML of the object to deserialize.</param>
        /// <returns>The deserialized object.</returns>
        public static T DeserializeFromXml<T>(string xml)
        {
            // Input that is not well-formed, or whose root element does not match T, makes
            // Deserialize throw InvalidOperationException.
            var s = new XmlSerializer(typeof(T), "http://www.vendor.example/doc/2010-02-17/");
            return (T)s.Deserialize(new StringReader(xml));
        }
    }
}

namespace Nordelin.Core.Engine
{
    public class MalformedXmlException : HeliumException
    {
        public MalformedXmlException(string message) : base(message)
        {
        }
    }
}
