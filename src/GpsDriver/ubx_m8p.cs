using System;
using Utilities;

namespace RtkInjectPlugin.GpsDriver
{
    /// <summary>
    /// UBX protocol of the u-blox M8: frame reader and writer, and the messages the plug-in reads. A frame is
    /// 0xB5 0x62, class, id, little-endian length, payload and a Fletcher checksum over class to payload.
    /// </summary>
    public class ubx_m8p
    {
        byte[] buffer = new byte[ushort.MaxValue + 8];
        int count, length;

        /// <summary>True while a frame is being read.</summary>
        public bool Busy { get { return count > 0; } }
        public int Message { get { return buffer[2] << 8 | buffer[3]; } }

        public byte[] Payload
        {
            get
            {
                byte[] payload = new byte[length];
                Array.Copy(buffer, 6, payload, 0, length);
                return payload;
            }
        }

        /// <summary>Takes the next byte; true when it completes a frame whose checksum holds.</summary>
        public bool Read(byte b)
        {
            if ((count == 0 && b != 0xB5) || (count == 1 && b != 0x62))
            {
                count = 0;
                return false;
            }
            buffer[count++] = b;
            if (count == 6)
                length = buffer[4] | buffer[5] << 8;
            if (count < 8 || count < length + 8)
                return false;
            count = 0;
            byte[] ck = Checksum(buffer, length + 4);
            return ck[0] == buffer[length + 6] && ck[1] == buffer[length + 7];
        }

        /// <summary>The two checksum bytes over the given number of bytes from index 2 (class) on.</summary>
        static byte[] Checksum(byte[] frame, int size)
        {
            byte a = 0, b = 0;
            for (int i = 2; i < size + 2; i++)
            {
                a += frame[i];
                b += a;
            }
            return new byte[] { a, b };
        }

        public static byte[] Generate(byte cls, byte id, params byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 8];
            new byte[] { 0xB5, 0x62, cls, id, (byte)payload.Length, (byte)(payload.Length >> 8) }.CopyTo(frame, 0);
            payload.CopyTo(frame, 6);
            Checksum(frame, payload.Length + 4).CopyTo(frame, payload.Length + 6);
            return frame;
        }

        /// <summary>Three 4-byte values from offset at, each plus its high-precision byte from hpAt.</summary>
        static double[] Precise(byte[] p, int at, int hpAt, double unit, double hpUnit)
        {
            double[] values = new double[3];
            for (int i = 0; i < 3; i++)
                values[i] = BitConverter.ToInt32(p, at + 4 * i) * unit + (sbyte)p[hpAt + i] * hpUnit;
            return values;
        }

        /// <summary>NAV-SVIN (0x01 0x3B): survey-in state.</summary>
        public class ubx_nav_svin
        {
            readonly byte[] p;
            public ubx_nav_svin(byte[] payload)
            {
                p = payload;
            }

            public uint dur => BitConverter.ToUInt32(p, 8);
            /// <summary>Mean accuracy in 0.1 mm.</summary>
            public uint meanAcc => BitConverter.ToUInt32(p, 28);
            public uint obs => BitConverter.ToUInt32(p, 32);
            public bool valid => p[36] != 0;
            public bool active => p[37] != 0;

            /// <summary>Mean position in ECEF metres: centimetres plus 0.1 mm parts.</summary>
            public double[] getECEF()
            {
                return Precise(p, 12, 24, 0.01, 1e-4);
            }
        }

        /// <summary>CFG-TMODE3 (0x06 0x71): the receiver's mode and its fixed base position.</summary>
        public class ubx_cfg_tmode3
        {
            /// <summary>Mode in bits 0-7, LLA position in bit 8.</summary>
            [Flags]
            public enum modeflags : ushort
            {
                Disabled = 0,
                SurveyIn = 1,
                FixedMode = 2,
                LLA = 0x100
            }

            readonly byte[] p;
            public ubx_cfg_tmode3(byte[] payload)
            {
                p = payload;
            }

            public ushort flags => BitConverter.ToUInt16(p, 2);

            /// <summary>The fixed base position in degrees and metres; null when the mode is not fixed.</summary>
            public PointLatLngAlt getPointLatLngAlt()
            {
                if ((flags & 0xFF) != (ushort)modeflags.FixedMode)
                    return null;
                // X, Y, Z in centimetres plus 0.1 mm; with LLA the third is the height in the same units.
                double[] ecef = Precise(p, 4, 16, 0.01, 1e-4);
                if ((flags & (ushort)modeflags.LLA) != 0)
                {
                    double[] latLon = Precise(p, 4, 16, 1e-7, 1e-9);
                    return new PointLatLngAlt(latLon[0], latLon[1], ecef[2]);
                }
                double[] pos = new double[3];
                rtcm3.ecef2pos(ecef, ref pos);
                return new PointLatLngAlt(pos[0] * (180 / Math.PI), pos[1] * (180 / Math.PI), pos[2]);
            }
        }
    }
}
