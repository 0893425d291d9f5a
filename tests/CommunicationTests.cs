/*
 * Tests how units parse their advertised names and raise change notifications, how failed connects
 * are counted and reset, how command packets are framed, and which units the utility lists. The
 * list test writes its own world file, and the class shares the "World" collection with the radio
 * tests so that the two never run at the same time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using ObnoTec.Communication;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class CommunicationTests
    {
        /// <summary>
        /// The units in these tests are built directly from a name and this address, without an
        /// inquiry.
        /// </summary>
        private const long Address = 0x0080253C12ABL;

        [Fact]
        public void NamesAreParsed()
        {
            // The model part of the name becomes Name and DeviceType, and the suffix after the
            // hyphen becomes an upper-case Id. GetName joins the two with a hyphen.
            BluetoothDevice device = new BluetoothDevice("Myo2Pro_v3-ab12", Address);
            Assert.Equal("MyoPlus2Pro", device.Name);
            Assert.Equal("AB12", device.Id);
            Assert.Equal(DeviceType.MyoPlus2Pro, device.DeviceType);
            Assert.Equal("MyoPlus2Pro-AB12", device.GetName());

            Assert.Equal(DeviceType.Device, new BluetoothDevice("Headset-01", Address).DeviceType);

            // A name that is only the address counts as no name, so GetName returns an empty
            // string.
            BluetoothDevice unnamed = new BluetoothDevice("00:80:25:3C:12:AB", Address);
            Assert.False(unnamed.HasName);
            Assert.Equal("", unnamed.GetName());
        }

        [Fact]
        public void ChangesAreNotified()
        {
            BluetoothDevice device = new BluetoothDevice("Myo2Pro_v3-ab12", Address);
            List<string> changed = new List<string>();
            device.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // Three assignments raise two events, because the repeated true is not a change.
            device.IsInRange = true;
            device.IsInRange = true;
            device.IsInRange = false;

            Assert.Equal(new[] { "IsInRange", "IsInRange" }, changed);

            BluetoothDevice_ device_ = new BluetoothDevice_("Myo2Pro_v3-ab12", Address);
            changed.Clear();
            device_.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // Changing the name must notify Id and Description, and Description shows the new Id
            // after a bracketed label.
            device_.SetName("Myo2Pro_v3-cd34");

            Assert.Contains("Id", changed);
            Assert.Contains("Description", changed);
            Assert.Equal("[DeviceId]: CD34", device_.Description);
        }

        [Fact]
        public void FailedConnectsAreCountedAndReset()
        {
            BluetoothDevice device = new BluetoothDevice("Myo2Pro_v3-ab12", Address);

            // The first failed connect shows "[Connecting]" and counts one retry.
            Assert.ThrowsAny<SocketException>(() => device.Connect());
            Assert.Equal("[Connecting]", device.ConnectionStatus);
            Assert.Equal(1, device.Retries);
            Assert.Equal("UnknownError", device.Reason);

            Assert.ThrowsAny<SocketException>(() => device.Connect());
            // The second failure shows the previous reason and a retry count of 2.
            Assert.Equal("[UnknownError] - [Reconnecting] (2)", device.ConnectionStatus);

            // Reset clears the retry count, so the next failure shows "[Connecting]" again.
            device.Reset();
            Assert.ThrowsAny<SocketException>(() => device.Connect());
            Assert.Equal("[Connecting]", device.ConnectionStatus);
        }

        [Fact]
        public void CommandsArePacked()
        {
            int len = 4;

            // Worked example: the code is 100 and the length bytes are 4 and 0. The checksum is
            // (100 + 4 + 80 + 73 + 78 + 71) & 0xFF, which is 406 & 0xFF, which is 150. len comes
            // back as 4 + 4 = 8.
            byte[] packet = ProtocolHelper.CreatePacket2(100, Encoding.ASCII.GetBytes("PING"), ref len);

            Assert.Equal(new byte[] { 100, 4, 0, (byte)'P', (byte)'I', (byte)'N', (byte)'G', (100 + 4 + 'P' + 'I' + 'N' + 'G') & 0xFF }, packet);
            Assert.Equal(8, len);
        }

        [Fact]
        public void OnlyMedicalUnitsAreFound()
        {
            // Only the units with the medical class are listed, and the phone is left out. The
            // trailing "-2" is dropped from the second unit's Id. The device line without a name
            // still yields a unit, one with an empty GetName and HasName false, and the units keep
            // the order of the file.
            World.Use("radio 00:1B:DC:0F:A1:01 0x1C010C 0x000A Office PC",
                      "device 00:80:25:3C:12:AB 0x000900 Myo2Pro_v3-ab12",
                      "device 00:80:25:3C:40:C7 0x000900 MyoPlus4Pro-40c7-2",
                      "device 00:80:25:3C:55:10 0x000900",
                      "device 44:D4:E0:21:9F:3E 0x5A020C Phone");

            Assert.True(BluetoothUtility.IsBluetoothAvailable());
            BluetoothDevice[] devices = BluetoothUtility.GetDevices();

            Assert.Equal(new[] { "MyoPlus2Pro-AB12", "MyoPlus4Pro-40C7", "" }, devices.Select(d => d.GetName()));
            Assert.Equal(DeviceType.MyoPlus4Pro, devices[1].DeviceType);
            Assert.Equal(0x0080253C5510L, devices[2].Address);
            Assert.False(devices[2].HasName);
        }
    }
}
