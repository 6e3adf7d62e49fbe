/*
 * Computes SHA-256 hashes of byte arrays, as raw bytes or as upper-case hex from
 * ByteArrayToHexString, and fills arrays with random bytes. Both VerifyHash overloads end in the
 * string overload, so every check is one case-insensitive hex comparison that throws
 * HeliumException on a mismatch.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Nordelin.Core.Engine;

namespace Nordelin.Core.Util
{
    /// <summary>
    /// SHA-256 hashing with upper-case hex strings, and random bytes.
    /// </summary>
    public static class CryptoUtil
    {
        /// <summary>
        /// Each call makes and disposes its own RNGCryptoServiceProvider; a length of 0 gives an
        /// empty array.
        /// </summary>
        public static byte[] CryptGenRandom(int length)
        {
            var data = new byte[length];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(data);
            }
            return data;
        }

        public static byte[] ComputeHashAsByteArray(byte[] data)
        {
            // Hashes the whole array, so a null array fails at data.Length.
            return ComputeHashAsByteArray(data, 0, data.Length);
        }

        private static byte[] ComputeHashAsByteArray(byte[] data, int offset, int count)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(data, offset, count);
            }
        }

        public static string ComputeHashAsHexString(byte[] data)
        {
            return ByteArrayToHexString(ComputeHashAsByteArray(data));
        }

        public static string ComputeHashAsHexString(byte[] data, int offset, int count)
        {
            return ByteArrayToHexString(ComputeHashAsByteArray(data, offset, count));
        }

        public static string ByteArrayToHexString(byte[] data)
        {
            // Two hex digits per byte: a 32-byte SHA-256 hash becomes 64 characters, and an empty
            // array an empty string.
            var sb = new StringBuilder(data.Length * 2);
            foreach (var b in data)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Throws HeliumException when the two hashes differ.
        /// </summary>
        public static void VerifyHash(byte[] expected, byte[] actual)
        {
            VerifyHash(ByteArrayToHexString(expected), ByteArrayToHexString(actual));
        }

        public static void VerifyHash(string expected, string actual)
        {
            // Ignoring case lets lower-case hex from elsewhere match the upper-case form built
            // here.
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                throw new HeliumException(string.Format("hash mismatch: {0} != {1}", expected, actual));
            }
        }
    }
}
