/*
 * Prints whether Bluetooth is available, each local radio and each unit found. Only when a PIN
 * argument is given and at least one unit exists does it set that PIN on the first unit, then open
 * and immediately close a connection. The exit code is 0 after listing or a successful connect. It
 * is 1 when Connect throws, and in that case the unit's ConnectionStatus and Reason are printed
 * with the exception message.
 */
using System;
using Bluetooth;
using ObnoTec.Communication;

namespace Example
{
    /// <summary>
    /// Lists the local radios and the medical units in range; given a PIN, connects to the first
    /// unit.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("Bluetooth available: " + BluetoothUtility.IsBluetoothAvailable());
            foreach (BluetoothRadio radio in BluetoothRadio.AllRadios)
                Console.WriteLine("Radio {0}, class of device 0x{1:X6}, manufacturer {2}", radio.LocalAddress.ToString("C"), radio.ClassOfDevice.Value, radio.Manufacturer);

            BluetoothDevice[] devices = BluetoothUtility.GetDevices();
            foreach (BluetoothDevice device in devices)
                Console.WriteLine("Unit \"{0}\": {1}, Id \"{2}\", address {3:X12}", device.GetName(), device.DeviceType, device.Id, device.Address);

            if (args.Length == 0 || devices.Length == 0)
                return 0;

            BluetoothDevice unit = devices[0];
            unit.Pin = args[0];
            try
            {
                // The using block disposes the connection as soon as the message is written, so
                // the connection is never used for data.
                using (unit.Connect())
                    Console.WriteLine("Connected to " + unit.GetName());
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Connecting to {0} failed: {1}, {2}: {3}", unit.GetName(), unit.ConnectionStatus, unit.Reason, e.Message);
                return 1;
            }
        }
    }
}
