namespace ObnoTec.Communication
{
    using System;

    internal static class ProtocolHelper
    {
        /// <summary>
        /// Wraps the first len bytes of data: byte 0 the code, bytes 1-2 the data length
        /// little-endian, the data, then a checksum byte, the low byte of the sum of all bytes
        /// before it. len comes back as the packet's length.
        /// </summary>
        public static byte[] CreatePacket2(int code, byte[] data, ref int len)
        {
            var packet = new byte[len + 4];
            packet[0] = (byte)code;
            packet[1] = (byte)len;
            packet[2] = (byte)(len >> 8);
            Array.Copy(data, 0, packet, 3, len);

            byte sum = 0;
            for (int i = 0; i < len + 3; i++)
                sum += packet[i];
            packet[len + 3] = sum;

            len = packet.Length;
            return packet;
        }
    }
}
