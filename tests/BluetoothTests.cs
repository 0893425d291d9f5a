/*
 * Tests the address, endpoint and class-of-device conversions, and the radio and inquiry calls.
 * The radio and inquiry calls report what the lines of a world file describe; each test writes
 * that file and names it in the WINBTH_WORLD environment variable. Every class in the "World"
 * collection shares that process-wide variable, so xUnit runs them one after another rather than
 * in parallel.
 */
using System;
using System.IO;
using System.Net;
using Bluetooth;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Points the stand-in Bluetooth stack at a world file of the test's own.
    /// </summary>
    internal static class World
    {
        public static void Use(params string[] lines)
        {
            // A fresh GUID in each name keeps one test from overwriting another test's world.
            // These files are never deleted.
            string path = Path.Combine(Path.GetTempPath(), "winbth-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllLines(path, lines);
            // The variable applies to the whole process, and this is why both test classes share
            // the "World" collection.
            Environment.SetEnvironmentVariable("WINBTH_WORLD", path);
        }
    }

    [Collection("World")]
    public class BluetoothTests
    {
        [Fact]
        public void AddressParsesAndFormats()
        {
            BluetoothAddress address = BluetoothAddress.Parse("(00:11:22:AA:BB:CC)");

            // Parse strips the brackets and colons and reads the 12 remaining digits as hex. For
            // example, 00:11:22:AA:BB:CC becomes 0x001122AABBCC.
            Assert.Equal(0x001122AABBCCL, address.ToInt64());
            Assert.Equal("001122AABBCC", address.ToString());
            Assert.Equal("00:11:22:AA:BB:CC", address.ToString("C"));
            // The bytes run least significant first, so 0xCC comes first and 0x00 comes last.
            Assert.Equal(new byte[] { 0xCC, 0xBB, 0xAA, 0x22, 0x11, 0x00 }, address.ToByteArray());
            // Converting to bytes and back must give the same value. The == operator goes through
            // Equals, so it compares the 48-bit values rather than references.
            Assert.True(address == new BluetoothAddress(address.ToByteArray()));
            Assert.Equal(address, BluetoothAddress.Parse("00:11:22:AA:BB:CC"));
        }

        [Fact]
        public void EndPointSerializesAndPrints()
        {
            BluetoothAddress address = new BluetoothAddress(0x001122AABBCCL);
            BluetoothEndPoint endPoint = new BluetoothEndPoint(address, BluetoothService.SerialPort, 5);

            // Serialize followed by Create must give back an endpoint that is equal and has the
            // same hash code.
            EndPoint created = endPoint.Create(endPoint.Serialize());

            Assert.Equal(endPoint, created);
            Assert.Equal(endPoint.GetHashCode(), created.GetHashCode());
            Assert.Equal("001122AABBCC:5", endPoint.ToString());
            // With no port, and also with port 0, the text ends in the service GUID as 32
            // lower-case hex digits with no hyphens.
            Assert.Equal("001122AABBCC:0000110100001000800000805f9b34fb", new BluetoothEndPoint(address, BluetoothService.SerialPort).ToString());
            Assert.Equal("001122AABBCC:0000110100001000800000805f9b34fb", new BluetoothEndPoint(address, BluetoothService.SerialPort, 0).ToString());
        }

        [Fact]
        public void ClassOfDeviceSplitsAndJoins()
        {
            // The service bits lie above bit 13. For 0x5A020C, which is 5898764, shifting right by
            // 13 gives 720, which is 0x2D0. Building from DeviceClass.SmartPhone and 0x2D0 must
            // rebuild 0x5A020C.
            ClassOfDevice cod = new ClassOfDevice(0x5A020C);

            Assert.Equal(DeviceClass.SmartPhone, cod.Device);
            Assert.Equal(DeviceClass.Phone, cod.MajorDevice);
            Assert.Equal((ServiceClass)0x2D0, cod.Service);
            Assert.Equal(0x5A020Cu, new ClassOfDevice(DeviceClass.SmartPhone, (ServiceClass)0x2D0).Value);
            Assert.Equal(DeviceClass.MedicalPulseOximeter, new ClassOfDevice(0x000914).Device);
            Assert.Equal(DeviceClass.ToyGame, new ClassOfDevice(0x000814).Device);
        }

        [Fact]
        public void RadiosComeFromTheStack()
        {
            // The test's asserts read a radio line as its address, class of device, manufacturer
            // code, and then the radio's name.
            World.Use("radio 00:1B:DC:0F:A1:01 0x1C010C 0x000A Office PC");

            Assert.True(BluetoothRadio.IsSupported);
            BluetoothRadio radio = Assert.Single(BluetoothRadio.AllRadios);
            Assert.Equal("00:1B:DC:0F:A1:01", radio.LocalAddress.ToString("C"));
            Assert.Equal(0x1C010Cu, radio.ClassOfDevice.Value);
            Assert.Equal((Manufacturer)0x000A, radio.Manufacturer);
        }

        [Fact]
        public void NoRadioMeansNoBluetooth()
        {
            World.Use("device 00:80:25:3C:12:AB 0x000900 Myo2Pro_v3-ab12");

            // A world with no radio line reports no support. Inquiry then returns an empty array
            // instead of throwing.
            Assert.False(BluetoothRadio.IsSupported);
            Assert.Empty(BluetoothClient.DiscoverDevicesInRange());
        }

        [Fact]
        public void InquiryFindsTheDevicesInRange()
        {
            World.Use("radio 00:1B:DC:0F:A1:01 0x1C010C 0x000A Office PC",
                      "device 00:80:25:3C:12:AB 0x000900 Myo2Pro_v3-ab12",
                      "device 44:D4:E0:21:9F:3E 0x5A020C A rather longer name for a phone in range");
            // Starting the window one second early allows for clock granularity between this
            // reading and the time stamp the inquiry records.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);

            BluetoothDeviceInfo[] devices = BluetoothClient.DiscoverDevicesInRange(TimeSpan.FromSeconds(3));

            // The two device lines come back in the order of the file, and the radio line is not
            // counted as a device.
            Assert.Equal(2, devices.Length);
            Assert.Equal(new BluetoothAddress(0x0080253C12ABL), devices[0].DeviceAddress);
            Assert.Equal("Myo2Pro_v3-ab12", devices[0].DeviceName);
            Assert.Equal(DeviceClass.Medical, devices[0].ClassOfDevice.Device);
            Assert.Equal("44:D4:E0:21:9F:3E", devices[1].DeviceAddress.ToString("C"));
            Assert.Equal("A rather longer name for a phone in range", devices[1].DeviceName);
            Assert.Equal(0x5A020Cu, devices[1].ClassOfDevice.Value);
            // LastSeen must be a UTC time that falls within the window taken around the inquiry.
            Assert.Equal(DateTimeKind.Utc, devices[1].LastSeen.Kind);
            Assert.InRange(devices[1].LastSeen, before, DateTime.UtcNow.AddSeconds(1));
        }
    }
}
