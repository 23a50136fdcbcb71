/*
 * Frames TCP messages as a 4-byte length, in BitConverter's machine byte order, followed by that
 * many payload bytes. WriteBytes sends such a frame and ReadBytes blocks until one whole frame has
 * arrived, so both ends must use this pair.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace LibraryForLabVIEW
{
    public static class  SocketExtensions
    {

        public static  byte[] ReadBytes(this Socket handler)
        {
            byte[] header = new byte[4];
            int HeaderLength = 0;
            // Receive can return fewer bytes than asked for, so the loop continues until all 4
            // header bytes are in.
            while (HeaderLength < header.Length)
            {
                int HeaderByte = handler.Receive(header, HeaderLength, header.Length - HeaderLength, SocketFlags.None);
                // Receive returning 0 means the peer closed the connection, which is reported as a
                // reset.
                if (HeaderByte == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                HeaderLength = HeaderLength + HeaderByte;
            }
            UInt32 DataLength = BitConverter.ToUInt32(header, 0);
            // Arrays and MemoryStream are indexed by int, so larger lengths are rejected.
            if (DataLength > int.MaxValue)
            {
                throw new SocketException((int)SocketError.MessageSize);
            }
            int ReceiveByte;
            int ReceivedLength = 0;
            // The buffer is capped at 262144 bytes: a 1,000,000-byte message takes at least four
            // receives. A length of 0 skips the loop and returns an empty array.
            int ChunkSize = (int)Math.Min(DataLength, MAX_TCP_RX_PACKET_SIZE);
            byte[] ReceivedData = new byte[ChunkSize];
            using (MemoryStream TotalReceivedData = new MemoryStream(ChunkSize))
            {
                while (ReceivedLength < DataLength)
                {
                    int Count = (int)Math.Min(DataLength - ReceivedLength, MAX_TCP_RX_PACKET_SIZE);
                    ReceiveByte = handler.Receive(ReceivedData, 0, Count, SocketFlags.None);
                    if (ReceiveByte == 0)
                    {
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }
                    TotalReceivedData.Write(ReceivedData, 0, ReceiveByte);
                    ReceivedLength = ReceivedLength + ReceiveByte;
                }
                return TotalReceivedData.ToArray();
            }
        }

        public static void WriteBytes(this Socket handler, byte[] data)
        {
            // The length is a 4-byte int in the same byte order that ReadBytes decodes.
            var bytesToSend = BitConverter.GetBytes(data.Length);
            handler.Send(bytesToSend);
            handler.Send(data);
        }
        private const int MAX_TCP_RX_PACKET_SIZE = 262144;
    }
}
