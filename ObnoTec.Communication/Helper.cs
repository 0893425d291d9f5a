/*
 * Holds the logic shared by both Bluetooth device classes. ParseName turns an advertised name into
 * an Id, a display name and a DeviceType, and Connect runs one connection attempt, including the
 * PIN handshake. Connect records its progress on the device through IBluetoothDevice, building
 * ConnectionStatus from the previous Reason and the retry count. On success it hands the open
 * client over to the returned BluetoothReader.
 */
namespace ObnoTec.Communication
{
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Bluetooth;

    internal static class Helper
    {
        public static Action<string> Log = DefaultLog;

        /// <summary>
        /// Maps short advertised names to DeviceType names that Enum.TryParse can match.
        /// </summary>
        private static Dictionary<string, string> secondNames = new Dictionary<string, string>
        {
           {"MyoPro", "MyoPlus1Pro"},
           {"Myo2Pro", "MyoPlus2Pro"},
           {"Myo4Pro", "MyoPlus4Pro"},
        };

        private static void DefaultLog(string message)
        {
        }

        public static IdNameType ParseName(BluetoothAddress address, string name)
        {
            var result = new IdNameType();
            
            // A name that is just the address in "C" format counts as no name. Example:
            // "MyoPro_v2-ab12" splits into "MyoPro_v2" and "ab12". The regex drops "_v2", the Id
            // becomes "AB12", and secondNames turns "MyoPro" into "MyoPlus1Pro".
            name = (name == address.ToString("C")) ? "" : name;
            var splitted = name.Split('-');

            result.Name = Regex.Replace(splitted[0], "_v.+$", "");
            result.Id = splitted.Length > 1 ? splitted[1].ToUpper() : "";

            if (secondNames.ContainsKey(result.Name))
                result.Name = secondNames[result.Name];

            DeviceType d;
            // Any name without a matching DeviceType member, including the empty name, falls back
            // to DeviceType.Device.
            if (Enum.TryParse(result.Name, out d))
                result.DeviceType = d;
            else
                result.DeviceType = DeviceType.Device;

            return result;
        }

        public static IConnection Connect(IBluetoothDevice device, BluetoothAddress address)
        {
            BluetoothClient btClient = null;

            try
            {
                device.Retries++;
                device.Aborted = false;
                var status = "";
                // Example: Reason "Timeout" on the third attempt gives "[Timeout] - [Reconnecting]
                // (3)", while a first attempt with no Reason gives "[Connecting]".
                if (device.Reason != null)
                    status = string.Format("[{0}] - ", device.Reason);
                if (device.Retries > 1)
                    status += string.Format("[Reconnecting] ({0})", device.Retries);
                else
                    status += "[Connecting]";
                device.ConnectionStatus = status;
                btClient = new BluetoothClient();
                btClient.Client.ReceiveTimeout = BluetoothUtility.ReceiveTimeout;
                btClient.Client.SendTimeout = BluetoothUtility.ReceiveTimeout;

                Log(">>> Connecting...");
                var time = DateTime.Now;

                btClient.Connect(new BluetoothEndPoint(address, BluetoothService.SerialPort));


                Log(string.Format(">>> Connected after {0}s", (DateTime.Now - time).TotalSeconds));
                
                var reader = new BluetoothReader(btClient);


                device.ConnectionStatus = "SendingPinCode";
                Log(">>> Sending Pin Code " + device.Pin);

                string initialPin = null;
                do
                {
                    // The first pass records the PIN. A later pass with an unchanged PIN sets
                    // IsPinRequired so the PIN can be corrected, and each pass resends HELO and
                    // the PIN.
                    if (device.Pin != initialPin)
                        initialPin = device.Pin;
                    else
                        device.IsPinRequired = true;

                    // True means the device did not ask for a PIN, so the loop ends without
                    // calling IsPinAccepted.
                    if (reader.InitializeWithPin(device.Pin))
                        break;

                    Thread.Sleep(500);
                    if (device.Aborted)
                    {
                        device.Reason = null;
                        device.Retries = 0;
                        device.ConnectionStatus = "";
                        throw new AbortedException();
                    }
                        
                    reader.Ping();
                }
                while (!reader.IsPinAccepted());
                device.Reason = null;
                device.Retries = 0;
                device.ConnectionStatus = "";
                // The reader now owns the client, so nulling it stops finally from disposing the
                // open connection.
                btClient = null;

                return reader;
            }
            catch (AbortedException)
            {
                throw;
            }
            catch (SocketException exception)
            {
                if (exception.SocketErrorCode == SocketError.InvalidArgument)
                {
                    device.Reason = "ConnectionError";
                    // Backs off 500 ms per retry, capped at 5 s: retry 4 waits 2 s and retry 12
                    // waits 5 s.
                    Thread.Sleep(Math.Min(device.Retries * 500, 5000));
                }
                else if (exception.SocketErrorCode == SocketError.TimedOut)
                    device.Reason = "Timeout";
                else
                    device.Reason = "UnknownError";

                // Every handler rethrows, and the recorded Reason shows up in the status of the
                // next attempt.
                throw;
            }
            catch (TimeoutException)
            {
                device.Reason = "ConnectionTimeout";
                throw;
            }
            catch (System.IO.IOException)
            {
                device.Reason = "TransmissionError";
                throw;
            }
            catch (Exception)
            {
                device.Reason = "UnknownError";
                throw;
            }
            finally
            {
                if (btClient != null)
                    btClient.Dispose();
            }
        }

        public static DateTime UnixTimeStampToDateTime( double unixTimeStamp )
        {
            // Counts seconds from the Unix epoch and converts the result to local time; for
            // example, 60 gives one minute past the epoch, expressed as local time.
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            dateTime = dateTime.AddSeconds( unixTimeStamp ).ToLocalTime();
            
            return dateTime;
        }
    }
    /// <summary>
    /// The connection state that Connect reads and writes; both device classes implement it.
    /// </summary>
    internal interface IBluetoothDevice
    {
        int Retries { get; set; }
        bool Aborted { get; set; }

        bool IsPinRequired { get; set; }
        string Reason { get; set; }
        string ConnectionStatus { get; set; }
        string Pin { get; set; }
    }
    internal struct IdNameType
    {
        public string Id;
        public string Name;
        public DeviceType DeviceType;
    }
}
