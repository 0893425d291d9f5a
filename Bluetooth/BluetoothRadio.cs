/*
 * Starts Winsock once per process and reports the local Bluetooth radios. The shared initialized
 * flag, guarded by locker, records whether WSAStartup succeeded. The static constructor,
 * IsSupported and CheckInitialized all go through Initialize, so a call after Cleanup starts
 * Winsock again. AllRadios enumerates radio handles through the native find functions, copies each
 * radio's class, manufacturer and address into a new instance, and closes every handle it opened.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Bluetooth
{
    /// <summary>
    /// Provides radio information and cleanup for static uses of resources.
    /// </summary>
    public sealed class BluetoothRadio
    {
        public static bool IsSupported
        {
            get
            {
                lock (BluetoothRadio.locker)
                {
                    BluetoothRadio.Initialize();
                    // True only when startup succeeded and at least one radio is found; AllRadios
                    // may throw Win32Exception from here.
                    return BluetoothRadio.initialized && BluetoothRadio.AllRadios.Length != 0;
                }
            }
        }
        
        public ClassOfDevice ClassOfDevice
        {
            get;
            private set;
        }
		
		public BluetoothAddress LocalAddress
		{
			get;
			private set;
		}

		public Manufacturer Manufacturer
		{
			get;
			private set;
		}
		
		static object locker = new object();
        static bool initialized = false;

        /// <summary>
        /// Private, so instances are created only by AllRadios.
        /// </summary>
        BluetoothRadio() {}
		
		// Cleanup is used to clean up the static items. Automatically, it does not, as there is only one set
		// of resources per process instance. As such, the following Cleanup method allows resource release.
		public static void Cleanup()
		{
			lock (locker)
			{
				Native.WSACleanup();
				// Clearing the flag lets the next Initialize call run WSAStartup again.
				initialized = false;
			}
		}

        static BluetoothRadio()
		{
			BluetoothRadio.Initialize();
		}

        internal static void Initialize()
        {
            lock (locker)
            {
                if (!initialized)
                {
                    WSADATA data;
                    ushort sockVer = 0x0202;
                    // Startup counts only when the call returns zero and the granted version
                    // equals the requested one; on failure the flag stays false and the next call
                    // retries.
                    initialized = Native.WSAStartup(sockVer, out data) == 0 && data.wVersion == sockVer;
                }
            }
        }
		
		internal static void CheckInitialized()
		{
			lock (locker)
			{
				// Monitor locks are reentrant, so Initialize taking the same lock on this thread
				// does not block.
				BluetoothRadio.Initialize();
				if (!initialized)
				{
					throw new BluetoothException("Bluetooth communication not supported");
				}
			}
		}

        public static BluetoothRadio[] AllRadios
        {
            get
            {
                BLUETOOTH_FIND_RADIO_PARAMS findParams = new BLUETOOTH_FIND_RADIO_PARAMS();
                IntPtr hRadio = IntPtr.Zero;
                findParams.dwSize = 4;
                IntPtr findHandle = Native.BluetoothFindFirstRadio(ref findParams, ref hRadio);
				List<IntPtr> hRadios = new List<IntPtr>();
                // A zero find handle means no radio was found, so the result is an empty array.
                if (findHandle != IntPtr.Zero)
                {
					hRadios.Add(hRadio);
                    while (Native.BluetoothFindNextRadio(findHandle, ref hRadio))
                    {
						hRadios.Add(hRadio);
                    }
                    Native.BluetoothFindRadioClose(findHandle);
                }
				BluetoothRadio[] radios = new BluetoothRadio[hRadios.Count];
				for (int i = 0; i < radios.Length; i++)
                {
                    BluetoothRadio radio = new BluetoothRadio();
                    BLUETOOTH_RADIO_INFO info = new BLUETOOTH_RADIO_INFO();
                    info.dwSize = 520;
					IntPtr handle = hRadios[i];
                    int err = Native.BluetoothGetRadioInfo(handle, ref info);
                    if (err != 0)
                    {
                        // This handle and the ones not yet reached are closed before the throw.
                        hRadios.GetRange(i, hRadios.Count - i).ForEach(h => Native.CloseHandle(h));
                        throw new Win32Exception(err, "Error retrieving Radio information.");
                    }
                    radio.ClassOfDevice = new ClassOfDevice(info.ulClassofDevice);
                    radio.Manufacturer = (Manufacturer)info.manufacturer;
					radio.LocalAddress = new BluetoothAddress(info.address);
					radios[i] = radio;
					// Each handle is closed once its information is copied, so on a later failure
					// only the remaining handles are still open.
					Native.CloseHandle(handle);
                }
                return radios;
            }
        }
    }
}
