/*
 * Event arguments for port events, carrying the kind of event with the port name and speed it
 * concerns.
 */
using System;

namespace ReaderUpdater
{
    public class EventComPort : EventArgs
    {
        public GnetPlusComPortEventType Type;
        public string ComPort;
        public int Speed;

        public EventComPort(GnetPlusComPortEventType type, string comport, int speed)
        {
            this.Type = type;
            this.ComPort = comport;
            this.Speed = speed;
        }
    }
}
