/*
 * Base for a unit that raises PropertyChanged when its Id, Name, DeviceType, ConnectionStatus or
 * IsPinRequired changes. Each setter compares against the stored value first, so assigning the
 * same value raises nothing. Only a real change calls NotifyChange, which takes the property's
 * name from a lambda instead of a string literal. Subclasses fill in Id, Name and DeviceType
 * through protected setters and provide Connect and Reset. Kind is fixed once, by the constructor.
 */
namespace ObnoTec.Communication
{
    using System;
    using System.ComponentModel;
    using System.Linq.Expressions;

    public abstract class BaseDevice : INotifyPropertyChanged
    {
        private string _id;

        private string _name;

        private DeviceType _deviceType;

        private string _connectionStatus;

        private bool _isPinRequired;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This is assigned only in the constructor. It therefore never changes after construction
        /// and never raises a notification.
        /// </summary>
        public DeviceKind Kind { get; private set; }

        public string Id
        {
            get { return this._id; }
            protected set
            {
                // String inequality compares by value, so replacing one string with an equal
                // string object does not raise a notification.
                if (this._id != value)
                {
                    this._id = value;
                    this.NotifyChange(() => this.Id);
                }
            }
        }

        public string Name
        {
            get { return this._name; }
            protected set
            {
                if (this._name != value)
                {
                    this._name = value;
                    this.NotifyChange(() => this.Name);
                }
            }
        }

        public DeviceType DeviceType
        {
            get { return this._deviceType; }
            protected set
            {
                if (this._deviceType != value)
                {
                    this._deviceType = value;
                    this.NotifyChange(() => this.DeviceType);
                }
            }
        }

        public string ConnectionStatus
        {
            get { return this._connectionStatus; }
            set
            {
                if (this._connectionStatus != value)
                {
                    this._connectionStatus = value;
                    this.NotifyChange(() => this.ConnectionStatus);
                }
            }
        }

        public bool IsPinRequired
        {
            get { return this._isPinRequired; }
            set
            {
                if (this._isPinRequired != value)
                {
                    this._isPinRequired = value;
                    this.NotifyChange(() => this.IsPinRequired);
                }
            }
        }

        /// <summary>
        /// Starts empty, which InitializeWithPin turns into the default PIN.
        /// </summary>
        public string Pin { get; set; }

        /// <summary>
        /// This is a plain auto-property, so setting it raises no PropertyChanged, unlike the
        /// properties above.
        /// </summary>
        public bool Aborted { get; set; }

        protected BaseDevice(DeviceKind kind)
        {
            this.Kind = kind;
            this.Pin = "";
        }

        /// <summary>
        /// The returned connection is IDisposable through IConnection, and the caller owns it and
        /// must dispose it.
        /// </summary>
        public abstract IConnection Connect();

        public abstract void Reset();

        /// <summary>
        /// Raises PropertyChanged with the name of the property in the expression, as in
        /// NotifyChange(() => this.IsInRange).
        /// </summary>
        protected void NotifyChange<T>(Expression<Func<T>> property)
        {
            // The delegate is copied to a local first. A handler removed on another thread between
            // the null check and the call therefore cannot cause a NullReferenceException.
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(((MemberExpression)property.Body).Member.Name));
        }
    }
}
