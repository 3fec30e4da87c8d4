/*
 * Wraps a SerialPort so that opening and closing run on short-lived worker threads, while a
 * background reader thread polls the port and hands each read's bytes to OnDataRead subscribers.
 * Open sets a short read timeout and starts the reader only after the port is open. Close raises
 * the shared Closing flag, lets the reader notice it at its next timeout, waits for that thread,
 * and only then closes the port.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace ReaderUpdater
{
    /// <summary>
    /// A serial port (8 data bits, no parity, one stop bit, no handshake) that opens and closes on
    /// another thread and reports received bytes through OnDataRead from its own reader thread.
    /// Open and Close pulse the object they are given when done, whatever the outcome.
    /// </summary>
    public class AsyncronizedSerialPort
    {
        /// <summary>
        /// Reads wake up this often to notice a close.
        /// </summary>
        private const int ReadPollTimeout = 50;

        private readonly SerialPort Port;
        private Thread ReadThread;
        /// <summary>
        /// Written by Close on the caller's thread and read by the reader thread; volatile so the
        /// loop sees the change without a lock.
        /// </summary>
        private volatile bool Closing;

        /// <summary>
        /// Raised on the reader thread with AsyncronizedSerialPortDataRead args; handlers run
        /// inside the read loop, so no further read happens until they return.
        /// </summary>
        public event EventHandler OnDataRead;

        public AsyncronizedSerialPort()
        {
            // Keeps SerialPort's own default port settings.
            this.Port = new SerialPort();
        }

        public AsyncronizedSerialPort(string portName, int baudRate)
        {
            this.Port = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
            this.Port.Handshake = Handshake.None;
        }

        public string PortName
        {
            get { return this.Port.PortName; }
        }

        public int BaudRate
        {
            get { return this.Port.BaudRate; }
        }

        public bool IsOpen
        {
            get { return this.Port.IsOpen; }
        }

        public bool DtrEnable
        {
            get { return this.Port.DtrEnable; }
            set { this.Port.DtrEnable = value; }
        }

        public bool RtsEnable
        {
            get { return this.Port.RtsEnable; }
            set { this.Port.RtsEnable = value; }
        }

        public static string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            this.Port.Write(buffer, offset, count);
        }

        public void Open(object o)
        {
            new Thread(() =>
            {
                try
                {
                    // Set before Open; a Read that gets no byte within this time throws
                    // TimeoutException, which the loop uses to recheck Closing.
                    this.Port.ReadTimeout = ReadPollTimeout;
                    this.Port.Open();
                    // Cleared only once the port is open, so a port reopened after Close gets a
                    // running loop; if Open throws, no reader starts and the flag keeps its value.
                    this.Closing = false;
                    this.ReadThread = new Thread(this.ReadLoop);
                    // Background, so a reader still blocked in Read does not keep the process
                    // alive.
                    this.ReadThread.IsBackground = true;
                    this.ReadThread.Start();
                }
                catch (Exception ex)
                {
                    // The failure is only logged; after the pulse the caller can see it as IsOpen
                    // being false.
                    Log.Write(this, "Could not open " + this.PortName + ": " + ex.Message);
                }
                Pulse(o);
            }).Start();
        }

        /// <summary>
        /// Waits for the reader thread to stop before the port is closed, unless the close comes
        /// from that thread's own OnDataRead handler.
        /// </summary>
        public void Close(object o)
        {
            // Both values are taken on the calling thread, because inside the worker
            // Thread.CurrentThread is the worker itself and the comparison would never match.
            Thread readThread = this.ReadThread;
            bool fromReadThread = Thread.CurrentThread == readThread;
            // Set before the worker starts, so the reader stops at its next timeout even if the
            // worker runs late.
            this.Closing = true;

            new Thread(() =>
            {
                try
                {
                    if (readThread != null && !fromReadThread)
                    {
                        // Joining the reader from its own handler would wait forever, hence the
                        // check; otherwise this waits about one ReadPollTimeout plus any handler
                        // still running.
                        readThread.Join();
                    }
                    this.Port.Close();
                }
                catch (Exception ex)
                {
                    Log.Write(this, "Could not close " + this.PortName + ": " + ex.Message);
                }
                Pulse(o);
            }).Start();
        }

        /// <summary>
        /// Monitor.Pulse needs the lock on o and wakes only a thread already in Monitor.Wait(o); a
        /// pulse sent before anyone waits is not kept.
        /// </summary>
        private static void Pulse(object o)
        {
            lock (o)
            {
                Monitor.Pulse(o);
            }
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[1024];

            while (!this.Closing)
            {
                int count;
                try
                {
                    // Returns once at least one byte is there, up to 1024 of them; with nothing
                    // within ReadPollTimeout it throws TimeoutException.
                    count = this.Port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    // An error after Close has begun is expected and not logged; either way the
                    // loop ends.
                    if (!this.Closing)
                    {
                        Log.Write(this, "Reading " + this.PortName + " stopped: " + ex.Message);
                    }
                    return;
                }

                // Copied to a local so that an unsubscribe on another thread between the check and
                // the call cannot leave it null.
                EventHandler handler = this.OnDataRead;
                if (handler != null && count > 0)
                {
                    // The shared buffer is overwritten by the next Read, so each event gets its
                    // own array; a 6-byte read gives a 6-byte Data.
                    byte[] data = new byte[count];
                    Array.Copy(buffer, data, count);
                    handler(this, new AsyncronizedSerialPortDataRead(data));
                }
            }
        }
    }
}
