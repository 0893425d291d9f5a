using System;

namespace Bluetooth
{
    /// <summary>
    /// Represents information about a Bluetooth device.
    /// </summary>
    public class BluetoothDeviceInfo
    {
        public BluetoothAddress DeviceAddress
        {
            get;
            private set;
        }

		public string DeviceName
        {
            get;
            set;
        }

        public DateTime LastSeen
        {
            get;
            private set;
        }

		public DateTime LastUsed
		{
			get;
			private set;
		}

		public bool Connected
		{
			get;
			private set;
		}

		public bool Remembered
		{
			get;
			private set;
		}

		public bool Authenticated
		{
			get;
			private set;
		}

		public ClassOfDevice ClassOfDevice
		{
			get;
			private set;
		}

        /// <summary>
        /// Initializes a new instance of the <see cref="BluetoothDeviceInfo"/> class.
        /// </summary>
        /// <param name="address">The device's address.</param>
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            // Starts with an empty class of device so the property is never null, even through the
            // public constructors.
            this.ClassOfDevice = new ClassOfDevice();
            this.DeviceAddress = address;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BluetoothDeviceInfo"/> class.
        /// </summary>
        /// <param name="address">The device's address.</param>
        /// <param name="deviceName">Name of the device.</param>
        public BluetoothDeviceInfo(BluetoothAddress address, string deviceName): this(address)
        {
            this.DeviceName = deviceName;
        }

        /// <summary>
        /// Copies the state the system reported for the device. The public constructors leave these
        /// flags false and both times at DateTime's default.
        /// </summary>
        internal BluetoothDeviceInfo(BluetoothAddress address, string deviceName, BLUETOOTH_DEVICE_INFO deviceInfo)
            : this(address, deviceName)
        {
            this.Connected = deviceInfo.fConnected;
            this.Remembered = deviceInfo.fRemembered;
            this.Authenticated = deviceInfo.fAuthenticated;
            // Both timestamps are marked as UTC.
            this.LastSeen = deviceInfo.stLastSeen.ToDateTime(DateTimeKind.Utc);
            this.LastUsed = deviceInfo.stLastUsed.ToDateTime(DateTimeKind.Utc);
            this.ClassOfDevice = new ClassOfDevice(deviceInfo.ulClassofDevice);
        }
    }
}
