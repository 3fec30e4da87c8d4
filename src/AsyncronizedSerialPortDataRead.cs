using System;

namespace ReaderUpdater
{
    public class AsyncronizedSerialPortDataRead : EventArgs
    {
        /// <summary>
        /// Just the bytes of one read.
        /// </summary>
        public byte[] Data;

        public AsyncronizedSerialPortDataRead(byte[] data)
        {
            this.Data = data;
        }
    }
}
