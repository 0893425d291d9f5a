using System;
using System.Net.Sockets;

namespace Bluetooth
{
    /// <summary>
    /// Provides client connections for Bluetooth RFCOMM services.
    /// </summary>
    public sealed class BluetoothClient : IDisposable
    {
        /// <summary>
        /// Every BluetoothEndPoint reports this same family, so the socket and its end points stay
        /// in step.
        /// </summary>
        internal static readonly AddressFamily BluetoothAddressFamily = (AddressFamily)32;
        /// <summary>
        /// ProtocolType has no RFCOMM member, so an existing member is reused for its numeric
        /// value.
        /// </summary>
        internal static readonly ProtocolType RFCommProtocolType = ProtocolType.Ggp;

        public bool Connected
        {
            get
            {
                // False after Dispose, since Client is then null.
                return this.Client != null && this.Client.Connected;
            }
        }
        NetworkStream stream;
        bool disposed;

		public Socket Client
        {
            get;
            private set;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="BluetoothClient"/> class.
        /// </summary>
        public BluetoothClient()
        {
            // The socket exists from construction; Connect only attaches it to a remote end point.
            this.Client = new Socket(BluetoothClient.BluetoothAddressFamily, SocketType.Stream,
                BluetoothClient.RFCommProtocolType);
        }

        /// <summary>
        /// Searches for visible Bluetooth devices in range.
        /// </summary>
        /// <param name="inquiryLength">The length of the inquiry.</param>
        /// <returns>A list of <see cref="BluetoothDeviceInfo"/> objects.</returns>
        public static BluetoothDeviceInfo[] DiscoverDevicesInRange(TimeSpan? inquiryLength = null)
        {
            BluetoothRadio.CheckInitialized();
            return Inquiry.DiscoverDevicesInRange(inquiryLength);
        }

        /// <summary>
        /// Runs only if Dispose was never called. Managed members are left alone here because they
        /// may already have been finalized.
        /// </summary>
        ~BluetoothClient()
        {
            Dispose(false);
        }

        /// <summary>
        /// Connects the client to a specified remote endpoint.
        /// </summary>
        /// <param name="endPoint">A <see cref="BluetoothEndPoint"/> object that specifies the desired end point for the connection.</param>
        public void Connect(BluetoothEndPoint endPoint)
        {
            // Winsock must be started before the socket layer is used; this throws
            // BluetoothException otherwise.
            BluetoothRadio.CheckInitialized();
            if (endPoint == null)
            {
                throw new ArgumentNullException("endPoint");
            }
			// The socket turns the end point into its 30-byte native form through
			// BluetoothEndPoint.Serialize.
			Client.Connect(endPoint);
        }

        /// <summary>
        /// Returns the underlying <see cref="NetworkStream"/>.
        /// </summary>
        /// <returns>The underlying <see cref="NetworkStream"/>.</returns>
        public NetworkStream GetStream()
        {
            if (this.Client == null || !Client.Connected)
            {
                throw new InvalidOperationException("Not connected");
            }
            // One stream per client, created on the first call and returned on every later one.
            if (this.stream == null)
            {
                // The stream owns the socket, so disposing the stream closes the socket as well.
                stream = new NetworkStream(this.Client, true);
            }
            return this.stream;
        }

        /// <summary>
        /// Releases the unmanaged resources and disposes of the managed resources used by the <see cref="BluetoothClient"/>.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

		void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }
            if (disposing)
            {
                if (stream != null)
                {
                    stream.Dispose();
                    stream = null;
                }
				// The socket is still closed here to cover the case where GetStream was never
				// called.
				if (Client != null)
				{
					Client.Close();
					Client = null;
				}
            }
            // Set on the finalizer path too, so a later Dispose does nothing.
            this.disposed = true;
        }
    }
}
