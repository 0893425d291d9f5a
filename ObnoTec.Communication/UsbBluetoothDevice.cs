namespace ObnoTec.Communication
{
    using System;
    using System.Management;

    /// <summary>
    /// A Plug and Play device as WMI's Win32_PnPEntity reports it.
    /// </summary>
    public class UsbBluetoothDevice
    {
        /// <summary>
        /// The USB id of the adapter that ships with the units.
        /// </summary>
        private const string OurStickId = "VID_0A12&PID_0001";

        private static readonly Guid BluetoothClassGuid = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");

        public string DeviceID { get; private set; }
        public Guid ClassGuid { get; private set; }
        public uint ConfigManagerErrorCode { get; private set; }

        public bool IsBluetooth
        {
            get { return this.ClassGuid == BluetoothClassGuid; }
        }

        public bool IsOurStick
        {
            get { return this.DeviceID.Contains(OurStickId); }
        }

        /// <summary>
        /// An entity without ClassGuid gets Guid.Empty, so it is not taken for a Bluetooth adapter.
        /// </summary>
        public UsbBluetoothDevice(ManagementBaseObject device)
        {
            var classGuid = device["ClassGuid"] as string;

            this.DeviceID = (string)device["DeviceID"];
            this.ClassGuid = classGuid == null ? Guid.Empty : new Guid(classGuid);
            this.ConfigManagerErrorCode = Convert.ToUInt32(device["ConfigManagerErrorCode"]);
        }
    }
}
