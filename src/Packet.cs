using System;
using System.Text;

namespace ReaderUpdater
{
    /// <summary>
    /// One GNetPlus frame: SOH, address, command, data length, data, then a CRC-16 (Modbus) over
    /// address to data, sent high byte first.
    /// </summary>
    public class Packet
    {
        public const byte Soh = 0x01;

        public byte Address;
        public byte Command;
        public byte[] Data = new byte[0];

        /// <summary>
        /// The whole frame as it goes on the wire. Example: command 0x1F with no data gives
        /// 01 00 1F 00 F0 79.
        /// </summary>
        public byte[] RawPacketData
        {
            get
            {
                byte[] raw = new byte[this.Data.Length + 6];
                raw[0] = Soh;
                raw[1] = this.Address;
                raw[2] = this.Command;
                raw[3] = (byte)this.Data.Length;
                Array.Copy(this.Data, 0, raw, 4, this.Data.Length);

                ushort crc = Crc(raw, 1, this.Data.Length + 3);
                raw[raw.Length - 2] = (byte)(crc >> 8);
                raw[raw.Length - 1] = (byte)crc;

                return raw;
            }
        }

        public static ushort Crc(byte[] data, int offset, int count)
        {
            ushort crc = 0xFFFF;

            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return crc;
        }

        public override string ToString()
        {
            return ToString(false);
        }

        /// <summary>
        /// With showRaw the frame's bytes follow in hex.
        /// </summary>
        public string ToString(bool showRaw)
        {
            StringBuilder text = new StringBuilder();
            text.AppendFormat("Address: {0} Command: 0x{1:X2} Data: {2}", this.Address, this.Command, BitConverter.ToString(this.Data));

            if (showRaw)
            {
                text.Append(" Raw: " + BitConverter.ToString(this.RawPacketData));
            }

            return text.ToString();
        }
    }
}
