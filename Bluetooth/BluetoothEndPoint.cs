using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Bluetooth
{
    /// <summary>
    /// Represents a Bluetooth end point on a target device.
    /// </summary>
    public class BluetoothEndPoint : EndPoint
    {
        public override AddressFamily AddressFamily
        {
            get
            {
                return BluetoothClient.BluetoothAddressFamily;
            }
        }
        
        /// <summary>
        /// Both -1, the constructor default, and 0 count as no port; the end point is then
        /// identified by Service.
        /// </summary>
        public bool HasPort
        {
            get
            {
                return this.Port != -1 && this.Port != 0;
            }
        }
        
        public BluetoothAddress Address
        {
            get;
            set;
        }

        public Guid Service
        {
            get;
            set;
        }
	
        public int Port
        {
            get;
            set;
        }
		
        /// <summary>
        /// Initializes a new instance of the <see cref="BluetoothEndPoint"/> class.
        /// </summary>
        /// <param name="address">The target device address.</param>
        /// <param name="service">The target service. Typical targets are <see cref="BluetoothService.GenericObexFileTransfer"/> and <see cref="BluetoothService.SerialPort"/>. Alternatively, you can specify a custom guid.</param>
        public BluetoothEndPoint(BluetoothAddress address, Guid service) : this(address, service, -1) {}
        
		/// <summary>
		/// Initializes a new instance of the <see cref="BluetoothEndPoint"/> class.
		/// </summary>
		/// <param name="address">The target device address.</param>
        /// <param name="service">The target service. Typical targets are <see cref="BluetoothService.GenericObexFileTransfer"/> and <see cref="BluetoothService.SerialPort"/>. Alternatively, you can specify a custom guid.</param>
		/// <param name="port">The target service's port.</param>
        public BluetoothEndPoint(BluetoothAddress address, Guid service, int port)
        {
            this.Address = address;
            this.Service = service;
            this.Port = port;
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            // Example: port 5 gives "address:5"; without a port (-1 or 0) the GUID follows as 32
            // hex digits without dashes.
            if (this.HasPort)
            {
                return this.Address.ToString() + ":" + this.Port.ToString();
            }
            return this.Address.ToString() + ":" + this.Service.ToString("N");
        }

        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="GetHashCode"/> is suitable for use in hashing algorithms and data structures such as a hash table.
        /// </summary>
        /// <returns>A hash code for the current <see cref="Object"/>.</returns>
        public override int GetHashCode()
        {
            // Combines the same three fields Equals compares, so equal end points give equal
            // hashes.
            return this.Address.GetHashCode() ^ this.Service.GetHashCode() ^ this.Port.GetHashCode();
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>true if the specified object is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            BluetoothEndPoint other = obj as BluetoothEndPoint;
            return other != null && this.Address == other.Address && this.Service == other.Service && this.Port == other.Port;
        }

        /// <summary>
        /// Creates an endpoint from a socket address.
        /// </summary>
        /// <param name="socketAddress">The socket address that serves as the endpoint for a connection.</param>
        /// <returns>A <see cref="BluetoothEndPoint"/> representing the endpoint for the connection.</returns>
        public override EndPoint Create(SocketAddress socketAddress)
        {
            if (socketAddress == null)
            {
                throw new ArgumentNullException("socketAddress");
            }
            // Byte 0 holds the family; any other family is handed to the base class.
            if (socketAddress[0] != (byte)BluetoothClient.BluetoothAddressFamily)
            {
                return base.Create(socketAddress);
            }
            // Reads the layout Serialize writes: address at bytes 2-7, service GUID at 10-25, port
            // at 26-29. The socket address must therefore hold at least 30 bytes.
            byte[] address = new byte[6];
            for (int i = 0; i < 6; i++)
            {
                address[i] = socketAddress[2 + i];
            }
            byte[] service = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                service[i] = socketAddress[10 + i];
            }
            byte[] port = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                port[i] = socketAddress[26 + i];
            }
            // Port bytes are read in host byte order, matching BitConverter.GetBytes in Serialize.
            return new BluetoothEndPoint(new BluetoothAddress(address), new Guid(service), BitConverter.ToInt32(port, 0));
        }

        /// <summary>
        /// Serializes the endpoint information into a <see cref="SocketAddress"/> instance.
        /// </summary>
        /// <returns>A socket address which contains the serialized endpoint information.</returns>
        public override SocketAddress Serialize()
        {
            // 30 bytes: 2 for the family, 6 for the address, 2 unused, 16 for the GUID and 4 for
            // the port.
            SocketAddress sa = new SocketAddress(this.AddressFamily, 30);
            sa[0] = (byte)this.AddressFamily;
            // A null address or an empty service leaves its bytes unwritten.
            if (this.Address != null)
            {
                byte[] addr = this.Address.ToByteArray();
                for (int i = 0; i < 6; i++)
                {
                    sa[2 + i] = addr[i];
                }
            }
            if (this.Service != Guid.Empty)
            {
                byte[] service = this.Service.ToByteArray();
                for (int i = 0; i < 16; i++)
                {
                    sa[10 + i] = service[i];
                }
            }
            // Example: port 5 becomes bytes 05 00 00 00 on a little-endian host; -1 becomes FF FF
            // FF FF.
            byte[] port = BitConverter.GetBytes(this.Port);
            for (int i = 0; i < 4; i++)
            {
                sa[26 + i] = port[i];
            }
            return sa;
        }
    }
}
