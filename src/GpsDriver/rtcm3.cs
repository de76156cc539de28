using System;

namespace RtkInjectPlugin.GpsDriver
{
    /// <summary>
    /// RTCM 3 frame reader: preamble 0xD3, 10-bit length, message and CRC-24Q. Also the ECEF conversion.
    /// </summary>
    public class rtcm3
    {
        /// <summary>The last frame read, preamble to CRC.</summary>
        public byte[] Packet = new byte[1023 + 6];
        int count, length;

        /// <summary>True while a frame is being read.</summary>
        public bool Busy { get { return count > 0; } }
        /// <summary>Size of the whole frame.</summary>
        public int Length { get { return length + 6; } }
        /// <summary>The 12-bit message number at the start of the message.</summary>
        public int MessageType { get { return Packet[3] << 4 | Packet[4] >> 4; } }

        /// <summary>
        /// Takes the next byte of the stream. True when it completes a frame whose CRC holds.
        /// </summary>
        public bool Read(byte b)
        {
            if (count == 0 && b != 0xD3)
                return false;
            Packet[count++] = b;
            if (count == 3)
                length = (Packet[1] & 0x03) << 8 | Packet[2];
            if (count < 3 || count < length + 6)
                return false;
            count = 0;
            return crc24q(Packet, length + 3) == (uint)(Packet[length + 3] << 16 | Packet[length + 4] << 8 | Packet[length + 5]);
        }

        static uint crc24q(byte[] data, int size)
        {
            uint crc = 0;
            for (int i = 0; i < size; i++)
            {
                crc ^= (uint)data[i] << 16;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc <<= 1;
                    if ((crc & 0x1000000) != 0)
                        crc ^= 0x1864CFB;
                }
            }
            return crc & 0xFFFFFF;
        }

        /// <summary>
        /// WGS-84 ECEF (m) to latitude and longitude (rad) and height (m), by iterating on the latitude.
        /// </summary>
        public static void ecef2pos(double[] ecef, ref double[] pos)
        {
            const double a = 6378137.0, f = 1 / 298.257223563;
            double e2 = f * (2 - f), r2 = ecef[0] * ecef[0] + ecef[1] * ecef[1];
            double z = ecef[2], zk = 0, n = a;
            while (Math.Abs(z - zk) >= 1e-4)
            {
                zk = z;
                double sinLat = z / Math.Sqrt(r2 + z * z);
                n = a / Math.Sqrt(1 - e2 * sinLat * sinLat);
                z = ecef[2] + n * e2 * sinLat;
            }
            pos[0] = r2 > 1e-12 ? Math.Atan(z / Math.Sqrt(r2)) : (ecef[2] > 0 ? Math.PI / 2 : -Math.PI / 2);
            pos[1] = r2 > 1e-12 ? Math.Atan2(ecef[1], ecef[0]) : 0;
            pos[2] = Math.Sqrt(r2 + z * z) - n;
        }
    }
}
