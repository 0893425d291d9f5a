using System;

namespace Bluetooth
{
    /// <summary>
    /// Values are class-of-device bits with the low two format bits cleared: major class in bits
    /// 8-12 and minor class in bits 2-7. The trailing binary comments give the major class.
    /// </summary>
    public enum DeviceClass : int
    {
        Miscellaneous = 0, //0000b
        Computer = 0x0100, //0001b
        DesktopComputer = 0x0104, //0001b
        ServerComputer = 0x0108, //0001b
        LaptopComputer = 0x010C, //0001b
        HandheldComputer = 0x0110, //0001b
        PdaComputer = 0x0114, //0001b
        WearableComputer = 0x0118, //0001b
        Phone = 0x0200, //0010b
        CellPhone = 0x0204, //0010b 
        CordlessPhone = 0x0208, //0010b
        SmartPhone = 0x020C, //0010b
        WiredPhone = 0x0210, //0010b
        IsdnAccess = 0x0214, //0010b
        /// <summary>
        /// Access point entries step the minor bits by 0x20 rather than by 4.
        /// </summary>
        AccessPointAvailable = 0x300, //0011b
        AccessPoint1To17 = 0x320, //0011b
        AccessPoint17To33 = 0x340, //0011b
        AccessPoint33To50 = 0x360, //0011b
        AccessPoint50To67 = 0x380, //0011b
        AccessPoint67To83 = 0x3A0, //0011b
        AccessPoint83To99 = 0x3C0, //0011b
        AccessPointNoService = 0x3E0, //0011b
        AudioVideoUnclassified = 0x400, //0100b
        AudioVideoHeadset = 0x404, //0100b
        AudioVideoHandsFree = 0x408, //0100b
        AudioVideoMicrophone = 0x410, //0100b
        AudioVideoLoudSpeaker = 0x414, //0100b
        AudioVideoHeadphones = 0x418, //0100b
        AudioVideoPortable = 0x41C, //0100b
        AudioVideoCar = 0x420, //0100b
        AudioVideoSetTopBox = 0x424, //0100b
        AudioVideoHiFi = 0x428, //0100b
        AudioVideoVcr = 0x42C, //0100b
        AudioVideoVideoCamera = 0x430, //0100b
        AudioVideoCamcorder = 0x434, //0100b
        AudioVideoMonitor = 0x438, //0100b
        AudioVideoDisplayLoudSpeaker = 0x43C, //0100b
        AudioVideoVideoConferencing = 0x440, //0100b
        AudioVideoGaming = 0x448, //0100b
        Peripheral = 0x500, //0101b (peripheral without use classification byte)
        PeripheralJoystick = 0x504, //0101b
        PeripheralGamepad = 0x508, //0101b
        PeripheralRemoteControl = 0x50C, //0101b
        PeripheralSensingDevice = 0x510, //0101b
        PeripheralDigitizerTablet = 0x514, //0101b
        PeripheralCardReader = 0x518, //0101b
        PeripheralKeyboard = 0x540, //0101b
        PeripheralPointingDevice = 0x580, //0101b
        PeripheralCombinedKeyboardPointingDevice = 0x5C0, //0101b
        Imaging = 0x600, //0110b
        ImagingDisplay = 0x610, //0110b
        ImagingCamera = 0x620, //0110b
        ImagingScanner = 0x640, //0110b
        ImagingPrinter = 0x680, //0110b
        Wearable = 0x700, //0111b
        WearableWristWatch = 0x704, //0111b
        WearablePager = 0x708, //0111b
        WearableJacket = 0x70C, //0111b
        WearableHelmet = 0x710, //0111b
        WearableGlasses = 0x714, //0111b
        Toy = 0x800, //1000b
        ToyRobot = 0x804, //1000b
        ToyVehicle = 0x808, //1000b
        ToyFigure = 0x80C, //1000b
        ToyController = 0x810, //1000b
        ToyGame = 0x814, //1000b
        Medical = 0x900, //1001b
        MedicalBloodPressureMonitor = 0x904, //1001b
        MedicalThermometer = 0x908, //1001b
        MedicalWeighingScale = 0x90C, //1001b
        MedicalGlucoseMeter = 0x910, //1001b
        MedicalPulseOximeter = 0x914, //1001b
        MedicalHeartPulseRateMonitor = 0x918, //1001b
        MedicalDataDisplay = 0x91C, //1001b
        /// <summary>
        /// All five major-class bits set.
        /// </summary>
        Uncategorized = 0x1F00 //1111b
    }
    
    /// <summary>
    /// Contains various device information.
    /// </summary>
    public sealed class ClassOfDevice
    {
        /// <summary>
        /// Gets the value of the class of device.
        /// </summary>
        /// <value>The value.</value>
        public UInt32 Value
        {
            get { return this.cod; }
        }

        /// <summary>
        /// Gets the device class.
        /// </summary>
        /// <value>Provides a <see cref="DeviceClass"/> value which represents the device class.</value>
        public DeviceClass Device
        {
            // Mask 0x1FFC keeps bits 2-12 and drops both the format bits and the service bits
            // above. Example: 0x5A020C gives 0x020C, SmartPhone.
            get { return (DeviceClass)(this.cod & 0x1FFC); }
        }

        public DeviceClass MajorDevice
        {
            get
            {
                // Keeps only the major class: 0x020C becomes 0x0200, Phone.
                return (DeviceClass)((UInt32)this.Device & 0x1F00);
            }
        }

        /// <summary>
        /// Gets the service class.
        /// </summary>
        /// <value>Provides a <see cref="ServiceClass"/> enumeration value that shows available service classes.</value>
        public ServiceClass Service
        {
            // Service classes start at bit 13. Example: 0x5A020C >> 13 = 0x2D0.
            get { return (ServiceClass)(this.cod >> 13); }
        }
        
        /// <summary>
        /// Zero unless set by a constructor, which reads as Miscellaneous with no service bits.
        /// </summary>
        private readonly UInt32 cod;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClassOfDevice"/> class.
        /// </summary>
        public ClassOfDevice()
        {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="ClassOfDevice"/> class.
        /// </summary>
        /// <param name="cod">The class of device.</param>
        public ClassOfDevice(UInt32 cod)
        {
            this.cod = cod;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClassOfDevice"/> class.
        /// </summary>
        /// <param name="device">The device class.</param>
        /// <param name="service">The service class.</param>
        public ClassOfDevice(DeviceClass device, ServiceClass service)
        {
            // Inverse of Device and Service: SmartPhone with service 0x2D0 yields 0x5A020C. Device
            // bits above bit 12 would overlap the service bits.
            UInt32 serv = ((UInt32)service) << 13;
            this.cod = (UInt32)device | serv;
        }
    }
}
