using System;
using System.Collections.Generic;

namespace ReaderUpdater
{
    /// <summary>
    /// Gathers received bytes into packets. A frame may be split across chunks, so a partial frame
    /// is kept between calls unless it has gone stale.
    /// </summary>
    public class PacketReader
    {
        /// <summary>
        /// A partial frame whose last byte is older than this is noise, for example from a scan at
        /// the wrong speed.
        /// </summary>
        private const int StaleMilliseconds = 100;

        private readonly List<byte> Buffer = new List<byte>();
        private DateTime LastChunkEnd = DateTime.MinValue;

        public void StartReadBytes()
        {
            if (this.Buffer.Count > 0 && (DateTime.Now - this.LastChunkEnd).TotalMilliseconds > StaleMilliseconds)
            {
                Log.Write(this, "Dropping stale partial packet: " + BitConverter.ToString(this.Buffer.ToArray()));
                this.Buffer.Clear();
            }
        }

        public void StopReadBytes()
        {
            this.LastChunkEnd = DateTime.Now;
        }

        /// <summary>
        /// Returns the packet whose last byte this is, or null while a frame is incomplete. Bytes
        /// before a SOH are skipped and a frame with a bad CRC is dropped.
        /// </summary>
        public Packet ReadByte(byte b)
        {
            if (this.Buffer.Count == 0 && b != Packet.Soh)
            {
                return null;
            }

            this.Buffer.Add(b);

            // SOH, address, command, length, data, two CRC bytes.
            if (this.Buffer.Count < 6 || this.Buffer.Count < this.Buffer[3] + 6)
            {
                return null;
            }

            byte[] frame = this.Buffer.ToArray();
            this.Buffer.Clear();

            ushort crc = Packet.Crc(frame, 1, frame.Length - 3);
            if (frame[frame.Length - 2] != (byte)(crc >> 8) || frame[frame.Length - 1] != (byte)crc)
            {
                Log.Write(this, "Dropping packet with bad CRC: " + BitConverter.ToString(frame));
                return null;
            }

            Packet p = new Packet();
            p.Address = frame[1];
            p.Command = frame[2];
            p.Data = new byte[frame[3]];
            Array.Copy(frame, 4, p.Data, 0, p.Data.Length);

            return p;
        }
    }
}
