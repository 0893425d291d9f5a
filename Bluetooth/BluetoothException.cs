using System;

namespace Bluetooth
{
    /// <summary>
    /// Provides an exception class for Bluetooth related work
    /// </summary>
    public class BluetoothException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BluetoothException"/> class.
        /// </summary>
        /// <param name="message">The error message provided.</param>
        public BluetoothException(string message)
            : base(message)
        {
        }
    }
}
