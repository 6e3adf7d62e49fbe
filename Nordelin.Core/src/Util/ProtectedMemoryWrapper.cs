using System;
using System.Security.Cryptography;

namespace Nordelin.Core.Util
{
    /// <summary>
    /// Keeps a byte array of size n * 16 under ProtectedMemory and unprotects it
    /// only when it is accessed
    /// </summary>
    public class ProtectedMemoryWrapper : IDisposable
    {
        bool _isProtected;
        byte[] _wrappedData;

        public ProtectedMemoryWrapper(byte[] wrappedData)
        {
            // ProtectedMemory only accepts lengths that are multiples of 16, so reject other sizes
            // here with a clear message. A null array throws before this check.
            if (wrappedData.Length % 16 != 0)
            {
                throw new ArgumentException("wrapped data length must be a multiple of 16");
            }

            Data = wrappedData;
        }

        /// <summary>
        /// Returns the underlying data
        /// </summary>
        public byte[] Data
        {
            get
            {
                // Decrypts in place; the array stays plain until Dispose encrypts it again, so a
                // second read returns it as it is.
                if (_isProtected)
                    ProtectedMemory.Unprotect(_wrappedData, MemoryProtectionScope.SameProcess);
                _isProtected = false;
                return _wrappedData;
            }
            private set
            {
                _wrappedData = value;
                // Encrypts in place, so the array the caller passed in holds ciphertext from here
                // on.
                ProtectedMemory.Protect(_wrappedData, MemoryProtectionScope.SameProcess);
                _isProtected = true;
            }
        }

        public void Dispose()
        {
            // The flag keeps already protected data from being encrypted a second time. No data is
            // there when the constructor threw.
            if (!_isProtected && _wrappedData != null)
            {
                ProtectedMemory.Protect(_wrappedData, MemoryProtectionScope.SameProcess);
            }
            _isProtected = true;
        }
        ~ProtectedMemoryWrapper()
        {
            Dispose();
        }
    }
}
