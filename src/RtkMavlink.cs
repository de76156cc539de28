/*
 * Splits a GPS correction buffer into MAVLink messages and sends them over a connection. RTCM data
 * goes out as up to four 180-byte UasGpsRtcmData fragments tagged with a shared sequence number.
 * Other data goes out as 110-byte UasGpsInjectData chunks addressed to the connection's system and
 * component.
 */
using gdGCS.GDMavlink;
using MavLinkNet;
namespace RtkInjectPlugin
{
    public class RtkMavlink
    {
        /// <summary>
        /// Shared across calls and incremented once per RTCM buffer, but only its low five bits are
        /// sent, so it wraps every 32 buffers.
        /// </summary>
        internal static int RtkInjectionSequenceNumber = 0;

        public static bool InjectGpsData(MAVConnection connection, byte[] data, ushort length, bool rtcm_message = true)
        {
            if (connection == null)
                return false;
            if (rtcm_message)
            {
                UasGpsRtcmData gpsRtcmData = new UasGpsRtcmData();
                int chunkSize = 180;

                // An exact multiple of the chunk size ends with an empty chunk.
                int sendChunks = length / chunkSize + 1;
                // A 400-byte buffer gives 400 / 180 + 1 = 3 chunks of 180, 180 and 40 bytes, and
                // bytes past the fourth chunk are not sent.
                if (sendChunks >= 4)
                    sendChunks = 4; //Max 180*4 = 720 Bytes.

                for (int chunkIndex = 0; chunkIndex < sendChunks; chunkIndex++)
                {
                    if (sendChunks > 1)
                    {
                        // Bit 0 marks a fragmented buffer, bits 1-2 hold the chunk index and bits
                        // 3-7 the sequence number.
                        gpsRtcmData.Flags = 0b_1;
                    }
                    else
                    {
                        gpsRtcmData.Flags = 0b_0;
                    }
                    gpsRtcmData.Flags += (byte)((chunkIndex & 0b_0011) << 1);
                    gpsRtcmData.Flags += (byte)((RtkInjectionSequenceNumber & 0b_11111) << 3);

                    // Each chunk gets a full zero-filled array, and Len tells how many of its
                    // leading bytes are real.
                    gpsRtcmData.Data = new byte[chunkSize];
                    int _len = System.Math.Min(length - (chunkIndex * chunkSize), chunkSize);
                    System.Array.Copy(data, (chunkIndex * chunkSize), gpsRtcmData.Data, 0, _len);

                    gpsRtcmData.Len = (byte)_len;
                    connection.SendMessage(gpsRtcmData);
                }
                RtkInjectionSequenceNumber++;
            }
            else
            {
                UasGpsInjectData gpsInjectData = new UasGpsInjectData();
                int chunkSize = 110;

                // Rounds up without an empty trailing chunk: 220 bytes give 2 chunks and 221 give
                // 3, while 0 bytes send nothing but still return true.
                int sendChunks = (length % chunkSize) == 0 ? length / chunkSize : length / chunkSize + 1;

                for (int chunkIndex = 0; chunkIndex < sendChunks; chunkIndex++)
                {
                    gpsInjectData.Data = new byte[chunkSize];
                    int _len = System.Math.Min(length - (chunkIndex * chunkSize), chunkSize);
                    System.Array.Copy(data, (chunkIndex * chunkSize), gpsInjectData.Data, 0, _len);

                    gpsInjectData.Len = (byte)_len;
                    gpsInjectData.TargetComponent = connection.ComponentId;
                    gpsInjectData.TargetSystem = connection.SystemId;
                    connection.SendMessage(gpsInjectData);
                }
            }
            return true;
        }
    }
}
