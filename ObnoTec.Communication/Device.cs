/*
 * Base for a unit whose Id and Type raise PropertyChanged only when they actually change. An Id
 * change then also calls IdChanged, so a subclass can refresh values built from the Id, such as
 * Description. IsConnectable, IsBluetooth and Icon are plain auto-properties that raise nothing.
 * Subclasses provide Description, Connect and ResetConnection.
 */
namespace ObnoTec.Communication
{
    using System;
    using System.ComponentModel;
    using System.Linq.Expressions;

    public abstract class Device : INotifyPropertyChanged
    {
        private string _id;

        private DeviceType _type;

        private string _connectionStatus;

        private bool _isPinRequired;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setting these three properties notifies no listener. A subclass that changes them after
        /// binding must raise its own notification.
        /// </summary>
        public bool IsConnectable { get; protected set; }

        public bool IsBluetooth { get; protected set; }

        public string Icon { get; protected set; }

        public string Id
        {
            get { return this._id; }
            protected set
            {
                if (this._id != value)
                {
                    this._id = value;
                    this.NotifyChange(() => this.Id);
                    // This runs after the Id notification, so any notifications an override raises
                    // for derived properties reach listeners after "Id".
                    this.IdChanged();
                }
            }
        }

        public DeviceType Type
        {
            get { return this._type; }
            protected set
            {
                if (this._type != value)
                {
                    this._type = value;
                    this.NotifyChange(() => this.Type);
                }
            }
        }

        /// <summary>
        /// The base class never raises a change for this abstract property. A subclass whose
        /// Description depends on the Id should raise it from IdChanged.
        /// </summary>
        public abstract string Description { get; }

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

        protected Device()
        {
            this.Pin = "";
        }

        public abstract IConnection Connect();

        public abstract void ResetConnection();

        /// <summary>
        /// Called after Id has changed, for properties built from it.
        /// </summary>
        protected virtual void IdChanged()
        {
        }

        /// <summary>
        /// Raises PropertyChanged with the name of the property in the expression, as in
        /// NotifyChange(() => this.IsInRange).
        /// </summary>
        protected void NotifyChange<T>(Expression<Func<T>> property)
        {
            // The cast requires the lambda body to be a member access, such as () => this.Type.
            // Any other expression throws InvalidCastException.
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(((MemberExpression)property.Body).Member.Name));
        }
    }
}
