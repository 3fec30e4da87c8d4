/*
 * Tests for Packet and PacketReader. They check the exact bytes of a built frame, a reply split
 * across two chunks, a frame with a bad CRC after noise, and a stale partial frame. ReadChunk
 * brackets each chunk with StartReadBytes and StopReadBytes so the stale-frame timing works as it
 * does between serial reads.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Xunit;

namespace ReaderUpdater.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// Twelve ASCII data bytes give an 18-byte frame: 4 header bytes, the 12 data bytes and 2
        /// CRC bytes.
        /// </summary>
        private static readonly byte[] VersionReply = new Packet { Command = 0x06, Data = Encoding.ASCII.GetBytes("PGM0487 V1.3") }.RawPacketData;

        private static List<Packet> ReadChunk(PacketReader packetReader, byte[] data, int offset, int count)
        {
            var packets = new List<Packet>();
            packetReader.StartReadBytes();
            for (int i = offset; i < offset + count; i++)
            {
                Packet p = packetReader.ReadByte(data[i]);
                if (p != null)
                {
                    packets.Add(p);
                }
            }
            packetReader.StopReadBytes();
            return packets;
        }

        [Fact]
        public void ExitFirmwareCommandHasTheBootloaderBytes()
        {
            // These are the same bytes given in Packet's own example.
            Assert.Equal(new byte[] { 0x01, 0x00, 0x1F, 0x00, 0xF0, 0x79 }, new Packet { Command = 0x1F }.RawPacketData);
        }

        [Fact]
        public void ReplySplitOverTwoChunksComesOutWhole()
        {
            var packetReader = new PacketReader();

            // Seven bytes hold the header and 3 of the 12 data bytes, so no packet can come out
            // yet.
            Assert.Empty(ReadChunk(packetReader, VersionReply, 0, 7));
            Packet p = Assert.Single(ReadChunk(packetReader, VersionReply, 7, VersionReply.Length - 7));

            Assert.Equal(0x06, p.Command);
            Assert.Equal("PGM0487 V1.3", Encoding.ASCII.GetString(p.Data));
        }

        [Fact]
        public void BadCrcIsDroppedAndNextFrameComesOut()
        {
            byte[] bad = (byte[])VersionReply.Clone();
            bad[bad.Length - 1] ^= 0xFF;
            // 0x55 and 0x0D come before any SOH and are skipped; the flipped last byte then fails
            // the CRC check on the first frame.
            var data = new List<byte> { 0x55, 0x0D };
            data.AddRange(bad);
            data.AddRange(VersionReply);

            Packet p = Assert.Single(ReadChunk(new PacketReader(), data.ToArray(), 0, data.Count));
            // Rebuilding the raw bytes shows that every field was parsed back unchanged.
            Assert.Equal(VersionReply, p.RawPacketData);
        }

        [Fact]
        public void StalePartialFrameIsDropped()
        {
            var packetReader = new PacketReader();
            // The length byte 0xF0 asks for 246 bytes, so this frame stays incomplete; the 150 ms
            // sleep is longer than the 100 ms stale limit, so the next chunk drops it instead of
            // appending the reply to it.
            ReadChunk(packetReader, new byte[] { 0x01, 0x00, 0x06, 0xF0 }, 0, 4);
            Thread.Sleep(150);

            Packet p = Assert.Single(ReadChunk(packetReader, VersionReply, 0, VersionReply.Length));
            Assert.Equal(VersionReply, p.RawPacketData);
        }
    }
}
