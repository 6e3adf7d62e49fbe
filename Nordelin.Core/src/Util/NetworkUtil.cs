/*
 * Asks WinINet, through a P/Invoke declaration of InternetGetConnectedState, whether the machine
 * reports an internet connection, and passes that boolean straight to callers.
 */
using System;
using System.Runtime.InteropServices;

namespace Nordelin.Core.Util
{
    public static class NetworkUtil
    {
        [FlagsAttribute]
        private enum InternetGetConnectedStateFlags
        {
            INTERNET_CONNECTION_MODEM = 0x01,
            INTERNET_CONNECTION_LAN = 0x02,
            INTERNET_CONNECTION_PROXY = 0x04,
            INTERNET_CONNECTION_RAS_INSTALLED = 0x10,
            INTERNET_CONNECTION_OFFLINE = 0x20,
            INTERNET_CONNECTION_CONFIGURED = 0x40
        }

        /// <summary>
        /// SetLastError lets a caller read the Win32 error code with Marshal.GetLastWin32Error
        /// after a false result.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetGetConnectedState(out InternetGetConnectedStateFlags Description, Int32 ReservedValue);

        /// <summary>
        /// Returns only the WinINet result; the connection flags are read but discarded.
        /// </summary>
        public static bool IsConnectedToInternet()
        {
            InternetGetConnectedStateFlags flags;
            // WinINet requires the reserved argument to be zero.
            return InternetGetConnectedState(out flags, 0);
        }
    }
}
