/*
 * Declares the Windows socket and Bluetooth API functions as platform-invoke entry points; they
 * carry no logic of their own. Winsock calls need WSAStartup first and WSACleanup once done, and
 * service lookups run as Begin, then Next repeatedly, then End on the same handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Bluetooth
{
    /// <summary>
    /// The Winsock and Bluetooth API calls of the Windows Bluetooth stack.
    /// </summary>
    internal static class Native
    {
        [DllImport("ws2_32.dll")]
        public static extern int WSAStartup(ushort wVersionRequested, out WSADATA lpWSAData);

        [DllImport("ws2_32.dll")]
        public static extern int WSACleanup();

        [DllImport("ws2_32.dll")]
        public static extern int WSAGetLastError();

        /// <summary>
        /// CharSet.Auto selects the Unicode variant on Windows NT, so the strings inside
        /// WSAQUERYSET must be marshalled as UTF-16.
        /// </summary>
        [DllImport("ws2_32.dll", CharSet = CharSet.Auto)]
        public static extern int WSALookupServiceBegin(ref WSAQUERYSET lpqsRestrictions, uint dwControlFlags, out IntPtr lphLookup);

        /// <summary>
        /// On entry the length is the buffer's size in bytes. If the buffer is too small, the call
        /// fails and the length is set to the size that is needed, so callers retry with a larger
        /// buffer.
        /// </summary>
        [DllImport("ws2_32.dll", CharSet = CharSet.Auto)]
        public static extern int WSALookupServiceNext(IntPtr hLookup, uint dwControlFlags, ref uint lpdwBufferLength, IntPtr lpqsResults);

        [DllImport("ws2_32.dll")]
        public static extern int WSALookupServiceEnd(IntPtr hLookup);

        /// <summary>
        /// The string length is passed in as the buffer's capacity in characters and comes back as
        /// the length actually written. The text is the bracketed colon form that
        /// BluetoothAddress.Parse reads.
        /// </summary>
        [DllImport("ws2_32.dll", CharSet = CharSet.Auto)]
        public static extern int WSAAddressToString(IntPtr lpsaAddress, uint dwAddressLength, IntPtr lpProtocolInfo, IntPtr lpszAddressString, ref uint lpdwAddressStringLength);

        /// <summary>
        /// This returns a search handle, which is released with BluetoothFindRadioClose. Each radio
        /// handle it hands out is a separate handle that must be released with CloseHandle.
        /// </summary>
        [DllImport("irprops.cpl")]
        public static extern IntPtr BluetoothFindFirstRadio(ref BLUETOOTH_FIND_RADIO_PARAMS pbtfrp, ref IntPtr phRadio);

        [DllImport("irprops.cpl")]
        public static extern bool BluetoothFindNextRadio(IntPtr hFind, ref IntPtr phRadio);

        [DllImport("irprops.cpl")]
        public static extern bool BluetoothFindRadioClose(IntPtr hFind);

        [DllImport("irprops.cpl")]
        public static extern int BluetoothGetRadioInfo(IntPtr hRadio, ref BLUETOOTH_RADIO_INFO pRadioInfo);

        [DllImport("irprops.cpl")]
        public static extern int BluetoothGetDeviceInfo(IntPtr hRadio, ref BLUETOOTH_DEVICE_INFO pbtdi);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);
    }
}
