using System;
using System.IO.Ports;
using System.Threading;
using gdGCS;
using Utilities;

namespace RtkInjectPlugin.GpsDriver
{
    /// <summary>
    /// Reads the base receiver on a serial port: reports its survey-in or fixed-base status and hands each
    /// RTCM3 frame to the host's vehicle connection.
    /// </summary>
    public class SerialInject
    {
        public class DataUpdateEventArgs : EventArgs
        {
            public PointLatLngAlt basepos;
            public bool valid, active;
            public uint dur, obs;
            public double acc;
            public ubx_m8p.ubx_nav_svin ubxsvin;
            public ubx_m8p.ubx_cfg_tmode3 ubxmode;
        }

        public class OnRTCMSeenEventArgs : EventArgs
        {
            public int seen;
        }

        public event EventHandler<DataUpdateEventArgs> OnDataUpdate;
        public event EventHandler<OnRTCMSeenEventArgs> OnRTCMSeen;
        public event EventHandler OnConnectionOpen;
        public event EventHandler OnConnectionClose;

        /// <summary>The receiver's own position from NAV-PVT; Zero until known.</summary>
        public PointLatLngAlt movingBasePoint = PointLatLngAlt.Zero;
        public bool IsConnected { get; private set; }

        SerialPort port;
        volatile bool closing;
        ubx_m8p ubx = new ubx_m8p();
        rtcm3 rtcm = new rtcm3();
        ubx_m8p.ubx_cfg_tmode3 mode;

        public bool Connect(string portName, string baud)
        {
            port = new SerialPort(portName, int.Parse(baud));
            port.Open();
            // NAV-SVIN and NAV-PVT once per solution, then a poll of the current mode.
            foreach (byte[] frame in new[] { ubx_m8p.Generate(0x06, 0x01, 0x01, 0x3B, 1), ubx_m8p.Generate(0x06, 0x01, 0x01, 0x07, 1), ubx_m8p.Generate(0x06, 0x71) })
                port.Write(frame, 0, frame.Length);
            closing = false;
            IsConnected = true;
            new Thread(Reader) { IsBackground = true, Name = "RTK reader" }.Start(port);
            OnConnectionOpen?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>Closes the port without raising OnConnectionClose.</summary>
        public void Close()
        {
            closing = true;
            IsConnected = false;
            try
            {
                port?.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads until the port fails or the receiver goes away; then the connection is closed.
        /// </summary>
        void Reader(object serialPort)
        {
            SerialPort sp = (SerialPort)serialPort;
            byte[] buffer = new byte[4096];
            try
            {
                int n;
                while ((n = sp.Read(buffer, 0, buffer.Length)) > 0)
                    Read(buffer, n);
            }
            catch
            {
            }
            if (closing)
                return;
            IsConnected = false;
            sp.Close();
            OnConnectionClose?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Takes bytes as they come: a frame in progress keeps them, else a byte may start a UBX or an RTCM3
        /// frame. Anything else between frames, such as NMEA text, is passed over.
        /// </summary>
        internal void Read(byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                byte b = data[i];
                if (!ubx.Busy && (rtcm.Busy || b == 0xD3))
                {
                    if (rtcm.Read(b))
                    {
                        OnRTCMSeen?.Invoke(this, new OnRTCMSeenEventArgs { seen = rtcm.MessageType });
                        RtkMavlink.InjectGpsData(MainView.GetInstance().Connection, rtcm.Packet, (ushort)rtcm.Length);
                    }
                }
                else if (ubx.Read(b))
                {
                    ReadUbx(ubx.Message, ubx.Payload);
                }
            }
        }

        void ReadUbx(int msg, byte[] p)
        {
            switch (msg)
            {
                case 0x013B:
                    ubx_m8p.ubx_nav_svin svin = new ubx_m8p.ubx_nav_svin(p);
                    OnDataUpdate?.Invoke(this, new DataUpdateEventArgs
                    {
                        basepos = mode?.getPointLatLngAlt() ?? PointLatLngAlt.Zero,
                        valid = svin.valid,
                        active = svin.active,
                        dur = svin.dur,
                        obs = svin.obs,
                        acc = svin.meanAcc / 10000.0, // 0.1 mm to m
                        ubxsvin = svin,
                        ubxmode = mode
                    });
                    break;
                case 0x0107:
                    // NAV-PVT: lon and lat in 1e-7 degree, height above sea level in mm.
                    movingBasePoint = new PointLatLngAlt(BitConverter.ToInt32(p, 28) * 1e-7, BitConverter.ToInt32(p, 24) * 1e-7, BitConverter.ToInt32(p, 36) / 1000.0);
                    break;
                case 0x0671:
                    mode = new ubx_m8p.ubx_cfg_tmode3(p);
                    break;
            }
        }
    }
}
