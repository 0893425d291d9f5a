/*
 * Runs a Bluetooth device inquiry through the Winsock namespace lookup calls and turns each result
 * into a BluetoothDeviceInfo. DiscoverDevicesInRange builds a query set and, when a length is
 * given, points it at a pinned inquiry blob. It then begins the lookup and pulls results one at a
 * time into an unmanaged buffer, enlarging it when a result does not fit. Each result's socket
 * address is converted to text and parsed back into a BluetoothAddress, which then keys a native
 * device-info request. The structs below mirror native layouts field by field, so their order and
 * marshaling attributes decide what the native calls read and write.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Bluetooth
{
	internal static class Inquiry
	{
		const int SOCKET_ERROR = -1;
		const int WSASERVICE_NOT_FOUND = 10108;
		const int WSA_E_NO_MORE = 10110;
		const int WSAEFAULT = 10014;
		const int NS_BTH = 16;
		
		public static BluetoothDeviceInfo[] DiscoverDevicesInRange(TimeSpan? inquiryLength)
		{
			// The flags ask for containers, a fresh search instead of cached results, and both
			// names and addresses in each result.
			uint flags = (uint)(Lookup.CONTAINERS | Lookup.FLUSHCACHE | Lookup.RETURN_NAME | Lookup.RETURN_ADDR);
			// size is both the initial buffer length and, passed by ref to WSALookupServiceNext,
			// the length the native call reports as required.
			uint size = SizeOf<WSAQUERYSET>();
			IntPtr queryPtr = Marshal.AllocHGlobal((int)size);
			WSAQUERYSET querySet = new WSAQUERYSET();
			querySet.dwSize = size;
			querySet.dwNameSpace = NS_BTH;
			GCHandle queryBlobHandle = default(GCHandle), blobHandle = default(GCHandle);
			if (inquiryLength != null)
			{
				BTHNS_INQUIRYBLOB inquiryBlob = new BTHNS_INQUIRYBLOB();
				inquiryBlob.LAP = 0x9e8b33; //General/Unlimited Inquiry Access Code (GIAC)
				// Fractions are dropped by the cast, so 10.7 seconds gives 10.
				inquiryBlob.length = (byte)inquiryLength.Value.TotalSeconds;
				inquiryBlob.num_responses = (byte)NS_BTH;
				// Both the inner blob and the BLOB that points to it are pinned, so their
				// addresses stay fixed while the native call reads them.
				queryBlobHandle = GCHandle.Alloc(inquiryBlob, GCHandleType.Pinned);
				BLOB blob = new BLOB();
				blob.pBlobData = queryBlobHandle.AddrOfPinnedObject();
				blob.cbSize = 8;
				blobHandle = GCHandle.Alloc(blob, GCHandleType.Pinned);
				querySet.lpBlob = blobHandle.AddrOfPinnedObject();
			}
			IntPtr hLookup;
			int result = Native.WSALookupServiceBegin(ref querySet, flags, out hLookup);
			// The query set is read only during the call, so the blob is unpinned here.
			if (queryBlobHandle.IsAllocated)
			{
				queryBlobHandle.Free();
				blobHandle.Free();
			}
			List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();
			if (result != SOCKET_ERROR)
			{
				while (true)
				{
					// queryPtr first holds only the bare query set; when a result needs more room
					// the call fails with WSAEFAULT and writes the required length into size.
					if (Native.WSALookupServiceNext(hLookup, flags, ref size, queryPtr) != SOCKET_ERROR)
					{
						// Copies the returned structure out of the buffer; its lpcsaBuffer pointer
						// still refers into queryPtr's memory, so it is read here before any
						// reallocation.
						querySet = Cast<WSAQUERYSET>(queryPtr);
						CSADDR_INFO addrInfo = Cast<CSADDR_INFO>(querySet.lpcsaBuffer);
						uint length = 40;
						IntPtr ptrAddress = Marshal.AllocHGlobal((int)length);
						// Only results whose remote address converts to text are added; others are
						// skipped, but their text buffer is still freed below.
						if (Native.WSAAddressToString(addrInfo.RemoteAddr.lpSockaddr, SizeOf<SOCKADDR_BTH>(), IntPtr.Zero, ptrAddress, ref length) != SOCKET_ERROR)
						{
							BluetoothAddress address = BluetoothAddress.Parse(Marshal.PtrToStringAuto(ptrAddress));
							BLUETOOTH_DEVICE_INFO deviceInfo = new BLUETOOTH_DEVICE_INFO();
							deviceInfo.dwSize = 560;
							deviceInfo.Address = address.ToInt64();
							deviceInfo.ulClassofDevice = 0;
							deviceInfo.fConnected = false;
							deviceInfo.fRemembered = false;
							deviceInfo.fAuthenticated = false;
							deviceInfo.stLastSeen = new SYSTEMTIME();
							deviceInfo.stLastUsed = new SYSTEMTIME();
							deviceInfo.szName = "";
							Native.BluetoothGetDeviceInfo(IntPtr.Zero, ref deviceInfo);
							// The lookup's instance name takes precedence; the native device
							// record's name is used only when the lookup returned none.
							string name = querySet.lpszServiceInstanceName ?? deviceInfo.szName;
							devices.Add(new BluetoothDeviceInfo(address, name, deviceInfo));
						}
						Marshal.FreeHGlobal(ptrAddress);
					}
					else if (Native.WSAGetLastError() == WSAEFAULT)
					{
						Marshal.FreeHGlobal(queryPtr);
						// The new buffer uses the length just reported, and the loop asks again.
						queryPtr = Marshal.AllocHGlobal((int)size);
					}
					else
					{
						// Any other failure, including the end of the results, ends the loop.
						break;
					}
				}
			}
			else if (Native.WSAGetLastError() != WSASERVICE_NOT_FOUND)
			{
				// A lookup that finds no service is not an error and yields an empty array; any
				// other failure throws after the buffer is freed.
				Marshal.FreeHGlobal(queryPtr);
				throw new BluetoothException("Unable to initiate client device inquiry");
			}
			Native.WSALookupServiceEnd(hLookup);
			Marshal.FreeHGlobal(queryPtr);
			return devices.ToArray();
		}
		
		private static T Cast<T>(IntPtr ptr)
		{
			// Copies a marshaled structure out of unmanaged memory into a managed value.
			return (T)Marshal.PtrToStructure(ptr, typeof(T));
		}
		
		private static UInt32 SizeOf<T>()
		{
			// Marshaled size, which can differ from the managed size because of strings and fixed
			// arrays.
			return (UInt32)Marshal.SizeOf(typeof(T));
		}
	}
	
	[StructLayout(LayoutKind.Sequential)]
	internal struct BLUETOOTH_FIND_RADIO_PARAMS
	{
		public Int32 dwSize;
	}
	
	/// <summary>
	/// The 32-bit order of the fields; on 64-bit Windows the two shorts and the pointer come
	/// first, and the size is the same either way. Only wVersion is read.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct WSADATA
	{
		public UInt16 wVersion;
		public UInt16 wHighVersion;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 257)]
		public Byte[] szDescription;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 129)]
		public Byte[] szSystemStatus;
		public UInt16 iMaxSockets;
		public UInt16 iMaxUdpDg;
		public IntPtr lpVendorInfo;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct BLUETOOTH_RADIO_INFO
	{
		public UInt32 dwSize;
		public Int64 address;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
		public string szName;
		public UInt32 ulClassofDevice;
		public UInt16 lmpSubversion;
		public UInt16 manufacturer;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct BLUETOOTH_DEVICE_INFO
	{
		public UInt32 dwSize;
		public Int64 Address;
		public UInt32 ulClassofDevice;
		/// <summary>
		/// Default bool marshaling in a struct uses a 4-byte Win32 BOOL, matching the native BOOL
		/// fields.
		/// </summary>
		public bool fConnected;
		public bool fRemembered;
		public bool fAuthenticated;
		public SYSTEMTIME stLastSeen;
		public SYSTEMTIME stLastUsed;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
		public string szName;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct SYSTEMTIME
	{
		public UInt16 wYear;
		public UInt16 wMonth;
		public UInt16 wDayOfWeek;
		public UInt16 wDay;
		public UInt16 wHour;
		public UInt16 wMinute;
		public UInt16 wSecond;
		public UInt16 wMilliseconds;

		/// <summary>
		/// A time that was never set is all zero and gives DateTime's default.
		/// </summary>
		public DateTime ToDateTime(DateTimeKind kind)
		{
			if (this.wYear == 0)
			{
				return default(DateTime);
			}
			// The DateTime constructor throws ArgumentOutOfRangeException if the native fields do
			// not form a valid date.
			return new DateTime(this.wYear, this.wMonth, this.wDay, this.wHour, this.wMinute, this.wSecond, this.wMilliseconds, kind);
		}
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	internal struct WSAQUERYSET
	{
		public UInt32 dwSize;
		public string lpszServiceInstanceName;
		public IntPtr lpServiceClassId;
		public IntPtr lpVersion;
		public string lpszComment;
		public UInt32 dwNameSpace;
		public IntPtr lpNSProviderId;
		public string lpszContext;
		public UInt32 dwNumberOfProtocols;
		public IntPtr lpafpProtocols;
		public string lpszQueryString;
		public UInt32 dwNumberOfCsAddrs;
		public IntPtr lpcsaBuffer;
		public UInt32 dwOutputFlags;
		public IntPtr lpBlob;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct SOCKET_ADDRESS
	{
		public IntPtr lpSockaddr;
		public Int32 iSockaddrLength;
	}

	/// <summary>
	/// Packed to the 30 bytes that BluetoothEndPoint.Serialize writes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct SOCKADDR_BTH
	{
		public UInt16 addressFamily;
		public Int64 btAddr;
		public Guid serviceClassId;
		public UInt32 port;
	}
	
    [StructLayout(LayoutKind.Sequential)]
    internal struct BTHNS_INQUIRYBLOB
    {
        public Int32 LAP;
        public Byte length;
        public Byte num_responses;
    }
    
    [StructLayout(LayoutKind.Sequential)]
    internal struct CSADDR_INFO
    {
        public SOCKET_ADDRESS LocalAddr;
		public SOCKET_ADDRESS RemoteAddr;
        public Int32 iSocketType;
        public Int32 iProtocol;
    }
	
	[StructLayout(LayoutKind.Sequential)]
    internal struct BLOB
    {
        public Int32 cbSize;
        public IntPtr pBlobData;
    }
	
	internal unsafe struct GUID
	{
	    public UInt64 Data1;
	    public UInt16 Data2;
	    public UInt16 Data3;
	    public fixed byte Data4[8];
	}
	
	/// <summary>
	/// Values are combined with bitwise OR, as in the lookup flags built in DiscoverDevicesInRange.
	/// </summary>
	[Flags]
	internal enum Lookup : uint
	{
		DEEP = 0x0001,
		CONTAINERS = 0x0002,
		NOCONTAINERS = 0x0004,
	    NEAREST = 0x0008,
	    RETURN_NAME = 0x0010,
	    RETURN_TYPE = 0x0020,
	    RETURN_VERSION = 0x0040,
	    RETURN_COMMENT = 0x0080,
	    RETURN_ADDR = 0x0100,
	    RETURN_BLOB = 0x0200,
	    RETURN_ALIASES = 0x0400,
	    RETURN_QUERY_STRING = 0x0800,
	    RETURN_ALL = 0x0FF0,
	    RES_SERVICE = 0x8000,
	    FLUSHCACHE = 0x1000,
	    FLUSHPREVIOUS = 0x2000,
	    NON_AUTHORITATIVE = 0x4000,
	    SECURE = 0x8000,
	    RETURN_PREFERRED_NAMES = 0x00010000,
	    ADDRCONFIG = 0x00100000,
	    DUAL_ADDR = 0x00200000,
	    FILESERVER = 0x00400000,
	    DISABLE_IDN_ENCODING = 0x00800000,
	    API_ANSI = 0x01000000
	}
}
