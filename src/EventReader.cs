using System;

namespace ReaderUpdater
{
    public class EventReader : EventArgs
    {
        public GnetPlusReaderEventType Type;
        /// <summary>
        /// The version text with ReaderInfo, otherwise null.
        /// </summary>
        public string ReaderInfo;

        public EventReader(GnetPlusReaderEventType type, string readerinfo)
        {
            this.Type = type;
            this.ReaderInfo = readerinfo;
        }
    }
}
