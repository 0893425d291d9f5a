/*
 * Models the same Bluetooth device as BluetoothDevice, but built on Device. The constructor marks
 * it connectable and Bluetooth, sets its icon, and uses Helper.ParseName to split the advertised
 * name into Id, BluetoothName and Type. Connect delegates to Helper.Connect, which tracks Retries,
 * Reason and Aborted on this object, and ResetConnection clears the retry state. Description is
 * derived from Id, so IdChanged re-raises Description's change notification.
 */
namespace ObnoTec.Communication
{
    using System;
    using Bluetooth;

    public class BluetoothDevice_ : Device, IBluetoothDevice
    {
        private string _bluetoothName;

        private bool _isInRange = false;

        private bool _isPinInvalid;

        private BluetoothAddress address;

        public long Address
        {
            get { return this.address.ToInt64(); }
        }

        public string BluetoothName
        {
            get { return this._bluetoothName; }
            // Each setter here notifies only on a real change, so repeated assignments of the same
            // value raise no events.
            set
            {
                if (this._bluetoothName != value)
                {
                    this._bluetoothName = value;
                    this.NotifyChange(() => this.BluetoothName);
                }
            }
        }

        public bool IsPinInvalid
        {
            get { return this._isPinInvalid; }
            set
            {
                if (this._isPinInvalid != value)
                {
                    this._isPinInvalid = value;
                    this.NotifyChange(() => this.IsPinInvalid);
                }
            }
        }

        public bool HasName
        {
            // This is false only when BluetoothName, with its colons removed, equals the address's
            // default string form, that is, when the advertised name is the device's own address.
            get { return this.BluetoothName.Replace(":", "") != this.address.ToString(); }
        }

        public bool IsInRange
        {
            get { return this._isInRange; }
            set
            {
                if (this._isInRange != value)
                {
                    this._isInRange = value;
                    this.NotifyChange(() => this.IsInRange);
                }
            }
        }

        public override string Description
        {
            get { return "[DeviceId]: " + this.Id; }
        }

        public int Retries { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// This is set from outside while Helper.Connect waits for the PIN. The loop checks it
        /// after each 500 ms pause and aborts the attempt.
        /// </summary>
        public bool Aborted { get; set; }

        public BluetoothDevice_(string name, long address)
        {
            this.IsConnectable = true;
            this.IsBluetooth = true;
            this.Icon = "btIcon";
            this.address = new BluetoothAddress(address);
            this.SetName(name);
        }
        public void SetName(string name)
        {
            var result = Helper.ParseName(this.address, name);
            this.Id = result.Id;
            this.BluetoothName = result.Name;
            this.Type = result.DeviceType;
        }
        public string GetName()
        {
            // When HasName is false, the bare BluetoothName is returned; otherwise the result is
            // "Name-Id".
            if (!this.HasName)
                return this.BluetoothName;

            return this.BluetoothName + "-" + this.Id;
        }
        public override IConnection Connect()
        {
            return Helper.Connect(this, this.address);
        }
        public override void ResetConnection()
        {
            this.Retries = 0;
            this.Reason = null;
        }

        protected override void IdChanged()
        {
            this.NotifyChange(() => this.Description);
        }
    }
}
