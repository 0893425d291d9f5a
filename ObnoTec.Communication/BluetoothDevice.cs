/*
 * Represents a discovered Bluetooth device. The constructor stores the address and runs SetName,
 * which uses Helper.ParseName to split the advertised name into Id, Name and DeviceType. Connect
 * passes the device and its address to Helper.Connect, which updates Retries and Reason on this
 * object across attempts. Reset clears both, so the next attempt's status starts fresh.
 */
namespace ObnoTec.Communication
{
    using Bluetooth;


    public class BluetoothDevice : BaseDevice, IBluetoothDevice
    {
        private bool _isInRange = false;

        private string _pinPreview;

        private BluetoothAddress address;

        public bool HasName
        {
            get { return !string.IsNullOrEmpty(this.Name); }
        }

        public bool IsInRange
        {
            get { return this._isInRange; }
            // The setter raises a change notification only when the value actually changes, so
            // assigning the same value again raises no event.
            set
            {
                if (this._isInRange != value)
                {
                    this._isInRange = value;
                    this.NotifyChange(() => this.IsInRange);
                }
            }
        }

        public long Address
        {
            get { return this.address.ToInt64(); }
        }

        public string PinPreview
        {
            get { return this._pinPreview; }
            set
            {
                if (this._pinPreview != value)
                {
                    this._pinPreview = value;
                    this.NotifyChange(() => this.PinPreview);
                }
            }
        }

        public int Retries { get; set; }
        public string Reason { get; set; }

        public BluetoothDevice(string name, long address) : base (DeviceKind.Bluetooth)
        {
            // The address is stored before SetName runs because ParseName compares the advertised
            // name against it.
            this.address = new BluetoothAddress(address);
            this.SetName(name);
        }
        public void SetName(string name)
        {
            var result = Helper.ParseName(this.address, name);
            this.Id = result.Id;
            this.Name = result.Name;
            this.DeviceType = result.DeviceType;
        }
        public string GetName()
        {
            // With no name, Name is returned unchanged. Otherwise the parsed Id is appended: Name
            // "MyoPlus2Pro" and Id "1A" give "MyoPlus2Pro-1A".
            if (!this.HasName)
                return this.Name;
            return this.Name + "-" + this.Id; 
        }
        public override IConnection Connect()
        {
            return Helper.Connect(this, this.address);
        }
        public override void Reset()
        {
            this.Retries = 0;
            this.Reason = null;
        }
    }
}
