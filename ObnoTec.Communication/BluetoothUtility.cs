/*
 * Discovers nearby medical-class Bluetooth devices and watches Windows Plug and Play entities, so
 * that adapters marked as our stick win over other Bluetooth adapters. StartDeviceMonitoring fills
 * a map of Bluetooth PnP entities keyed by DeviceID and subscribes a WMI watcher. It also opens a
 * named-pipe WCF channel to a helper service that enables or disables devices. Each watcher event
 * updates the map and restarts a one-second timer, so a burst of events yields one callback and
 * one UpdateDevices pass once things settle. deviceLocker guards all of the map, watcher, timer
 * and channel state.
 */
namespace ObnoTec.Communication
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Management;
    using System.ServiceModel;
    using System.Timers;
    using Bluetooth;

    public static class BluetoothUtility
    {
        private const string pipeUri = "net.pipe://localhost/Verity.BluetoothHelperServicePipe";

        private static readonly object deviceLocker;
        private static readonly Dictionary<string, UsbBluetoothDevice> devices;
        private static readonly Timer timer;

        private static ManagementEventWatcher watcher;
        private static Action<IEnumerable<UsbBluetoothDevice>> devicesChange;

        private static ChannelFactory<IBluetoothHelperService> pipeFactory;
        private static IBluetoothHelperService channel;

        public static readonly TimeSpan InquiryLength;
        /// <summary>
        /// In milliseconds; Helper.Connect applies it as both the receive and the send timeout of
        /// the socket.
        /// </summary>
        public static readonly int ReceiveTimeout;

        static BluetoothUtility()
        {
            deviceLocker = new Object();
            devices = new Dictionary<string, UsbBluetoothDevice>();
            // A one-second debounce timer: EventArrived restarts it and TimerElapsed stops it.
            timer = new Timer(1000);

            InquiryLength = TimeSpan.FromSeconds(3);
            ReceiveTimeout = 1000;

            timer.Elapsed += TimerElapsed;
        }

        public static bool IsBluetoothAvailable()
        {
            return BluetoothRadio.IsSupported;
        }
        public static BluetoothDevice[] GetDevices()
        {
            try
            {
                // Runs a three-second inquiry, keeps only devices whose class is Medical, and
                // wraps each one. Any failure, including missing Bluetooth support, yields an
                // empty array.
                return BluetoothClient.DiscoverDevicesInRange(InquiryLength)
                                           .Where(d => d.ClassOfDevice.Device == Bluetooth.DeviceClass.Medical)
                                           .Select(d => new BluetoothDevice(d.DeviceName, d.DeviceAddress.ToInt64()))
                                           .ToArray();
            }
            catch (PlatformNotSupportedException)
            {
                // in the case, because Bluetooth is absent
            }
            catch
            {
                // do nothing
            }

            return new BluetoothDevice[0];
        }

        public static void StartDeviceMonitoring(Action<IEnumerable<UsbBluetoothDevice>> change = null)
        {
            lock (deviceLocker)
            {
                // A C# lock is re-entrant for the thread that holds it, so calling
                // StopDeviceMonitoring inside this lock does not deadlock. The call tears down any
                // earlier watcher, map and channel first.
                StopDeviceMonitoring();

                devicesChange = change;

                // Reports the creation, modification and deletion of any PnP entity, polled with a
                // 10-second window.
                watcher = new ManagementEventWatcher("SELECT * " +
                                                     "FROM __InstanceOperationEvent WITHIN 10 " +
                                                     "WHERE TargetInstance ISA 'Win32_PnPEntity'");

                watcher.EventArrived += EventArrived;
                watcher.Start();

                pipeFactory = new ChannelFactory<IBluetoothHelperService>(new NetNamedPipeBinding(), new EndpointAddress(pipeUri));
                channel = pipeFactory.CreateChannel();

                // Seeds the map with the Bluetooth entities already present, because the watcher
                // reports only later changes.
                using (var s = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity"))
                    foreach (ManagementBaseObject device in s.Get())
                        if (device["ClassGuid"] != null)
                        {
                            var d = new UsbBluetoothDevice(device);

                            if (d.IsBluetooth)
                                devices.Add(d.DeviceID, d);
                        }

                UpdateDevices();
            }
        }
        public static void StopDeviceMonitoring()
        {
            lock (deviceLocker)
            {
                // Does nothing unless monitoring is running.
                if (watcher != null)
                {
                    devicesChange = null;

                    watcher.Dispose();
                    watcher = null;

                    devices.Clear();
                    timer.Stop();

                    pipeFactory.Close();
                    channel = null;
                }
            }
        }

        private static void EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                lock (deviceLocker)
                {
                    var obj = e.NewEvent["TargetInstance"] as ManagementBaseObject;
                    string cn = e.NewEvent.ClassPath.ClassName;
                    var ubd = new UsbBluetoothDevice(obj);

                    if (ubd.IsBluetooth)
                    {
                        // A deletion removes the entry; a creation or modification inserts or
                        // overwrites it by DeviceID.
                        if (cn == "__InstanceDeletionEvent")
                            devices.Remove(ubd.DeviceID);
                        else
                            devices[ubd.DeviceID] = ubd;

                        // Stopping and then starting restarts the countdown, so the callback fires
                        // one second after the last event of a burst.
                        timer.Stop();
                        timer.Start();
                    }
                }
            }
            catch
            {
                // just do nothing
            }
        }

        private static void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (deviceLocker)
            {
                // Stopped first, so a failing callback or pipe call does not make it fire again.
                timer.Stop();
                if (devicesChange != null)
                    devicesChange(devices.Values);

                UpdateDevices();
            }
        }

        /// <summary>
        /// Called only while deviceLocker is held. Example: with one our stick at error code 22 and
        /// one other adapter at code 0, the other adapter is disabled and EnableDevice is asked to
        /// enable the stick.
        /// </summary>
        private static void UpdateDevices()
        {
            var ins = devices.Values;
            var our = ins.Where(x => x.IsOurStick).ToList();
            var alien = ins.Where(x => !x.IsOurStick).ToList();

            // An error code of 0 is what counts as enabled here.
            var ourEnabled = our.Where(x => x.ConfigManagerErrorCode == 0).ToList();
            var alienEnabled = alien.Where(x => x.ConfigManagerErrorCode == 0).ToList();

            if (our.Count > 0 && alienEnabled.Count > 0)
                alienEnabled.ForEach(d => SetDeviceEnabled(d.ClassGuid, d.DeviceID, false));

            if (our.Count > 0 && ourEnabled.Count == 0)
                EnableDevice(our.First(), "our");

            // Falls back to another adapter only when no our stick exists and none of the others
            // is enabled.
            if (our.Count == 0 && alienEnabled.Count == 0 && alien.Count > 0)
                EnableDevice(alien.First(), "other");
        }

        private static void EnableDevice(UsbBluetoothDevice d, string type)
        {
            // Only codes 10 and 22 lead to a request: 10 sends a disable request and 22 sends an
            // enable request. Other codes are left alone.
            if (d.ConfigManagerErrorCode == 10)
                SetDeviceEnabled(d.ClassGuid, d.DeviceID, false);
            else if (d.ConfigManagerErrorCode == 22)
                SetDeviceEnabled(d.ClassGuid, d.DeviceID, true);
        }

        private static void SetDeviceEnabled(Guid classGuid, string instanceId, bool enable)
        {
            // Goes through the pipe channel opened by StartDeviceMonitoring; channel is null once
            // monitoring stops.
            channel.SetDeviceEnabled(classGuid, instanceId, enable);
        }
    }
}
