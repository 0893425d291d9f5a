/*
 * Carries the byte protocol to a device over the network stream of a connected Bluetooth client.
 * Reads and writes take separate locks, so one thread can send while another reads. WriteString
 * wraps ASCII text in a packet built by ProtocolHelper.CreatePacket2. Helper.Connect runs the PIN
 * handshake by calling InitializeWithPin and then polling IsPinAccepted; Ping and Name send
 * throttled PING and NAME requests. Dispose closes the stream to release blocked reads and then
 * nulls it, so later reads fail with InvalidOperationException.
 */
namespace ObnoTec.Communication
{
    using System;
    using System.Net.Sockets;
    using System.Threading;
    using Bluetooth;
    using System.Text;

    public class BluetoothReader : BaseReader
    {
        /// <summary>
        /// How long ReadBytesExact tolerates consecutive empty reads before it throws
        /// TimeoutException.
        /// </summary>
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan pingInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan nameInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Every reader shares this delegate. The default does nothing; assign a delegate to see
        /// the sent and received text.
        /// </summary>
        public static Action<string> Log = DefaultLog;

        private BluetoothClient client;

        private NetworkStream stream;

        /// <summary>
        /// These start at DateTime.MinValue, so the first Ping or Name always sends.
        /// </summary>
        private DateTime lastPing;

        private DateTime lastName;

        private static void DefaultLog(string message)
        {
        }

        private object writeLocker = new object();
        private object readLocker = new object();

        public BluetoothReader(BluetoothClient client)
        {
            this.client = client;
            this.stream = client.GetStream();
        }

        public override void WriteBytes(byte[] buffer, int offset, int count)
        {
            lock (this.writeLocker)
            {
                this.stream.Write(buffer, offset, count);
                this.stream.Flush();
            }
        }

        public override int ReadBytes(byte[] buffer, int offset, int count)
        {
            lock (this.readLocker)
            {
                if (this.stream == null)
                    throw new InvalidOperationException("Reading from disposed BluetoothReader");

                return this.stream.Read(buffer, offset, count);
            }
        }

        public override void Ping()
        {
            var now = DateTime.Now;
            // Throttles to at most one PING per second; calls in between do nothing.
            if (now - this.lastPing > pingInterval)
            {
                this.WriteString("PING");

                this.lastPing = now;
            }
        }

        public override void Name()
        {
            var now = DateTime.Now;
            if (now - this.lastName > nameInterval)
            {
                this.WriteString("NAME");

                this.lastName = now;
            }
        }

        public bool InitializeWithPin(string pin)
        {
            // Pads with "1234" and cuts to four characters: "56" becomes "5612", "123456" becomes
            // "1234", and null or empty becomes "1234".
            pin = (pin + "1234").Substring(0, 4);

            this.WriteString("HELO");

            // Blocks until exactly six ASCII characters arrive or ReadBytesExact times out.
            var answer = this.ReadString(6);

            // PINREQ means the device wants a PIN: the PIN is sent and false is returned, leaving
            // IsPinAccepted to confirm it. Any other six-character answer counts as connected
            // without a PIN.
            if (answer == "PINREQ")
            {
                this.WriteString(pin);

                return false;
            }

            return true;
        }

        public bool IsPinAccepted()
        {
            // DataAvailable is checked first so the call never blocks. With no data it reports
            // false, and the caller polls again.
            if (this.stream.DataAvailable)
            {
                var buffer = new byte[6];

                int receivedNumber = this.stream.Read(buffer, 0, 6);
                var str = Encoding.ASCII.GetString(buffer, 0, receivedNumber);
                Log(">>> received: " + str);

                // A short read, such as three bytes, returns false even if those bytes are the
                // start of PINACC.
                return receivedNumber == 6 && str == "PINACC";
            }

            return false;
        }

        public void WriteString(string text)
        {
            var buffer = Encoding.ASCII.GetBytes(text);

            int len = buffer.Length;
            // len is passed by reference to CreatePacket2; its value after the call is not used
            // here.
            var packet = ProtocolHelper.CreatePacket2(100, buffer, ref len);
            WriteBytes(packet, 0, packet.Length);

            Log(">>> sent: " + text);
        }

        public string ReadString(int length)
        {
            var buffer = new byte[length];

            this.ReadBytesExact(buffer, 0, length);

            var str = Encoding.ASCII.GetString(buffer);
            Log(">>> received: " + str);

            return str;
        }

        private void ReadBytesExact(byte[] buffer, int offset, int count)
        {
            var lastTime = DateTime.Now;

            // Despite its name, left counts the bytes already read; the loop ends once it reaches
            // count.
            var left = 0;
            lock (this.readLocker)
            {
                while (count > left)
                {
                    if (this.stream == null)
                        throw new InvalidOperationException("Reading from disposed BluetoothReader");

                    var read = this.stream.Read(buffer, left + offset, count - left);
                    if (read > 0)
                        lastTime = DateTime.Now;
                    else
                    {
                        // Only a gap longer than timeout since the last byte arrived fails. Each
                        // received chunk restarts the clock, and empty reads poll every 10 ms.
                        if (DateTime.Now - lastTime > timeout)
                            throw new TimeoutException();

                        Thread.Sleep(10);
                    }

                    left += read;
                }
            }
        }

        /// <summary>
        /// Closes the stream under the write lock alone, which ends a read blocked in another
        /// thread, then nulls it under both locks, so a later ReadBytes throws
        /// InvalidOperationException instead of using a disposed stream; errors on close are
        /// ignored.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (this.writeLocker)
                try
                {
                    this.stream.Dispose();
                    this.client.Dispose();
                }
                catch
                {
                    // ignored
                }
                finally
                {
                    lock (this.readLocker)
                    {
                        this.stream = null;
                        this.client = null;
                    }
                }
        }
    }
}
