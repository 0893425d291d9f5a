using System;

namespace Bluetooth
{
    /// <summary>
    /// Service class ids for <see cref="BluetoothEndPoint"/>.
    /// </summary>
    public static class BluetoothService
    {
        /// <summary>
        /// The Serial Port Profile.
        /// </summary>
        public static readonly Guid SerialPort = new Guid("00001101-0000-1000-8000-00805F9B34FB");
    }
}
