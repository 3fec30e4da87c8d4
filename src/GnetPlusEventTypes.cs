/*
 * Two enums name the kinds of events for port handling and for calls to the reader, each with its
 * values set explicitly.
 */
using System.Timers;


namespace ReaderUpdater
{
    public enum GnetPlusComPortEventType
    {
        /// <summary>
        /// The tests expect TryingPort, then OpenOk, then ReaderFound when a reader answers.
        /// </summary>
        OpenOk = 0,
        OpenFailed = 1,
        ReaderFound = 2,
        ReaderDisconnected = 3,
        PortClosed = 4,
        NoReaderFound = 5,
        TryingPort = 6,
    }

    public enum GnetPlusReaderEventType
    {
        ReaderInfo = 0,
        GetReaderInfoFailed = 1,
        ReaderAlive = 2,
        ReaderAliveTestFailed = 3,
        CardDetectionOn = 4,
        CardDetectionFailed = 5,
        KeysDeleted = 6,
        KeysDeletedFailed = 7,
    }
}
