// Stand-in for the host's vehicle link (gdGCS.GDMavlink) and the MAVLink library (MavLinkNet): nothing goes
// over a wire; each message is printed on standard output and kept for the tests.
using System;
using System.Collections.Generic;
using MavLinkNet;

namespace gdGCS.GDMavlink
{
    public class MAVConnection
    {
        public byte SystemId = 1, ComponentId = 1;
        public readonly List<UasMessage> Sent = new List<UasMessage>();

        public void SendMessage(UasMessage message)
        {
            // A copy, as a real link packs the message when it is sent and the sender may reuse it.
            message = (UasMessage)message.Copy();
            lock (Sent)
                Sent.Add(message);
            Console.WriteLine(message);
        }
    }
}

namespace MavLinkNet
{
    public abstract class UasMessage
    {
        internal object Copy() => MemberwiseClone();
    }

    public class UasGpsRtcmData : UasMessage
    {
        public byte Flags, Len;
        public byte[] Data;
        public override string ToString() => "GPS_RTCM_DATA Len=" + Len + " Flags=" + Flags;
    }

    public class UasGpsInjectData : UasMessage
    {
        public byte TargetSystem, TargetComponent, Len;
        public byte[] Data;
        public override string ToString() => "GPS_INJECT_DATA Len=" + Len + " TargetSystem=" + TargetSystem + " TargetComponent=" + TargetComponent;
    }
}
