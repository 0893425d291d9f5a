using System;
using System.Globalization;

namespace Bluetooth
{
    /// <summary>
    /// Represents a 48-bit Bluetooth device address.
    /// </summary>
    public class BluetoothAddress
    {
        private readonly long address;

        /// <summary>
        /// Initializes a new instance of the <see cref="BluetoothAddress"/> class.
        /// </summary>
        /// <param name="address">The address; only the low 48 bits are kept.</param>
        public BluetoothAddress(long address)
        {
            this.address = address & 0xFFFFFFFFFFFF;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BluetoothAddress"/> class.
        /// </summary>
        /// <param name="address">The 6 address bytes, least significant first, as SOCKADDR_BTH holds them.</param>
        public BluetoothAddress(byte[] address)
        {
            for (int i = 5; i >= 0; i--)
            {
                this.address = (this.address << 8) | address[i];
            }
        }

        /// <summary>
        /// Parses the text WSAAddressToString gives, "(00:11:22:AA:BB:CC)", or the same without
        /// brackets.
        /// </summary>
        public static BluetoothAddress Parse(string address)
        {
            string digits = address.Trim('(', ')').Replace(":", "");
            return new BluetoothAddress(long.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        public long ToInt64()
        {
            return this.address;
        }

        /// <summary>
        /// Returns the 6 address bytes, least significant first.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                bytes[i] = (byte)(this.address >> (8 * i));
            }
            return bytes;
        }

        /// <summary>
        /// Returns 12 upper-case hex digits, for example "001122AABBCC".
        /// </summary>
        public override string ToString()
        {
            return this.address.ToString("X12");
        }

        /// <summary>
        /// "C" gives the colon form "00:11:22:AA:BB:CC"; any other format gives
        /// <see cref="ToString()"/>.
        /// </summary>
        public string ToString(string format)
        {
            string digits = this.ToString();
            if (format != "C")
            {
                return digits;
            }
            string[] pairs = new string[6];
            for (int i = 0; i < 6; i++)
            {
                pairs[i] = digits.Substring(2 * i, 2);
            }
            return string.Join(":", pairs);
        }

        public override bool Equals(object obj)
        {
            BluetoothAddress other = obj as BluetoothAddress;
            return other != null && this.address == other.address;
        }

        public override int GetHashCode()
        {
            return this.address.GetHashCode();
        }

        public static bool operator ==(BluetoothAddress x, BluetoothAddress y)
        {
            return object.Equals(x, y);
        }

        public static bool operator !=(BluetoothAddress x, BluetoothAddress y)
        {
            return !object.Equals(x, y);
        }
    }
}
