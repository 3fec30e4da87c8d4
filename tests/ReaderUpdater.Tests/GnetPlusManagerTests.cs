using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using ReaderUpdater.GnetPlus;
using Xunit;

namespace ReaderUpdater.Tests
{
    /// <summary>
    /// The reader manager and the upgrader against the card-reader stand-in.
    /// </summary>
    public class GnetPlusManagerTests : IDisposable
    {
        private const string Port = "/dev/ttyUSB7";
        private readonly GnetPlusManager manager = new GnetPlusManager(false);
        private readonly BlockingCollection<EventComPort> comEvents = new BlockingCollection<EventComPort>();
        private readonly BlockingCollection<EventReader> readerEvents = new BlockingCollection<EventReader>();
        private Process reader;

        public GnetPlusManagerTests()
        {
            // The handlers run on the manager's threads, and BlockingCollection lets the test
            // thread take the events safely.
            manager.OnGnetPlusComEvent += (sender, e) => comEvents.Add((EventComPort)e);
            manager.OnGnetPlusReaderEvent += (sender, e) => readerEvents.Add((EventReader)e);
        }

        public void Dispose()
        {
            manager.Stop(true);
            StandIns.Stop(reader);
        }

        private static T Next<T>(BlockingCollection<T> events)
        {
            T next;
            // Fails the test if no event arrives within 10 seconds.
            Assert.True(events.TryTake(out next, 10000), "No event came.");
            return next;
        }

        private void FindReader(string version)
        {
            reader = StandIns.StartReader(Port, version);
            manager.AutoStart(Port, 38400);

            EventComPort trying = Next(comEvents);
            Assert.Equal(GnetPlusComPortEventType.TryingPort, trying.Type);
            // Port and speed are joined so one assertion checks both.
            Assert.Equal(Port + ":38400", trying.ComPort + ":" + trying.Speed);
            Assert.Equal(GnetPlusComPortEventType.OpenOk, Next(comEvents).Type);
            Assert.Equal(GnetPlusComPortEventType.ReaderFound, Next(comEvents).Type);
        }

        [Fact]
        public void AnsweringReaderIsFoundAndAnswersCalls()
        {
            FindReader("PGM0487 V1.4");
            Assert.Equal("PGM0487 V1.4", manager.ReaderVersion);
            Assert.True(manager.IsReaderConnected());

            manager.TestReader(false);
            Assert.Equal(GnetPlusReaderEventType.ReaderAlive, Next(readerEvents).Type);

            manager.RequestReaderInfo();
            EventReader info = Next(readerEvents);
            Assert.Equal(GnetPlusReaderEventType.ReaderInfo, info.Type);
            Assert.Equal("PGM0487 V1.4", info.ReaderInfo);

            manager.ClearReaderKeys();
            Assert.Equal(GnetPlusReaderEventType.KeysDeleted, Next(readerEvents).Type);

            manager.Stop();
            // Stopping after a reader answered gives ReaderDisconnected, whereas the failed case
            // below gives PortClosed.
            Assert.Equal(GnetPlusComPortEventType.ReaderDisconnected, Next(comEvents).Type);
            Assert.False(manager.IsReaderConnected());
        }

        [Fact]
        public void ReaderThatStopsAnsweringFailsCalls()
        {
            FindReader("PGM0487 V1.4");
            Process.Start("kill", "-STOP " + reader.Id).WaitForExit();
            try
            {
                manager.TestReader(false);
                Assert.Equal(GnetPlusReaderEventType.ReaderAliveTestFailed, Next(readerEvents).Type);
                // A failed alive test also marks the reader as disconnected, so the later calls
                // fail too.
                Assert.False(manager.IsReaderConnected());

                manager.RequestReaderInfo();
                Assert.Equal(GnetPlusReaderEventType.GetReaderInfoFailed, Next(readerEvents).Type);

                manager.ClearReaderKeys();
                Assert.Equal(GnetPlusReaderEventType.KeysDeletedFailed, Next(readerEvents).Type);

                manager.Stop();
                Assert.Equal(GnetPlusComPortEventType.PortClosed, Next(comEvents).Type);
            }
            finally
            {
                Process.Start("kill", "-CONT " + reader.Id).WaitForExit();
            }
        }

        [Fact]
        public void SilentPortEndsInNoReaderFound()
        {
            reader = StandIns.StartReader(Port, null);
            // The array overload is used with one port and one speed.
            manager.AutoStart(new string[] { Port }, new int[] { 19200 });

            EventComPort last;
            // Any number of TryingPort and OpenOk events may come first, so they are skipped.
            do
            {
                last = Next(comEvents);
            }
            while (last.Type == GnetPlusComPortEventType.TryingPort || last.Type == GnetPlusComPortEventType.OpenOk);
            // The first other event has to be NoReaderFound.
            Assert.Equal(GnetPlusComPortEventType.NoReaderFound, last.Type);
        }

        /// <summary>
        /// A silent port ends each read with the timeout; noise, as from a reader at another
        /// speed, fills the read buffer without the acknowledgement.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("--noise")]
        public void UpgraderFailsOnSilentOrNoisyReader(string version)
        {
            reader = StandIns.StartReader(Port, version);
            var upgraderEvents = new BlockingCollection<EventGnetPlusUpgrader>();
            // The upgrader gets the lines of ReaderHexFile to flash.
            var upgrader = new GnetPlusUpgrader(Port, 19200, false, new ReaderHexFile().Lines);
            upgrader.OnGnetPlusUpgraderEvent += (sender, e) => upgraderEvents.Add((EventGnetPlusUpgrader)e);

            upgrader.Start();

            EventGnetPlusUpgrader end;
            // The first upgrader event must arrive within 30 seconds and must be the failure.
            Assert.True(upgraderEvents.TryTake(out end, 30000));
            Assert.Equal("Failed to enter bootloader mode", end.ErrorMessage);
        }
    }
}
