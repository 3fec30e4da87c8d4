/*
 * Writes firmware text lines into a reader over a serial port, on a separate thread. Start
 * launches DoLogic, which opens the port (8 data bits, no parity, one stop bit, 2 s read timeout)
 * and puts the reader into its bootloader. It then sends every line, waiting for a reply sequence
 * after each, and finally sends the leave command. Any failed stage disposes the port and restarts
 * the whole sequence from opening, up to the attempt limit. The outcome arrives through
 * OnGnetPlusUpgraderEvent, with a null ErrorMessage for success, while InternalLog mirrors
 * progress into Log and into a locked buffer that GetLog returns.
 */
using System;
using System.Text;
using System.IO.Ports;

namespace ReaderUpdater.GnetPlus
{
    class GnetPlusUpgrader
    {
        /// <summary>
        /// Checked after the counter is incremented, so the value 3 gives two full attempts: passes
        /// 1 and 2 run, and pass 3 reports the last error and stops.
        /// </summary>
        const int MaxRestartCount = 3;
        private const int MaxTinyErrorCount = 5;

        private readonly string ComPort;
        private readonly int BaudRate;
        /// <summary>
        /// When true, EnterBootloaderMode skips the packet aimed at the running firmware and starts
        /// directly with the carriage returns.
        /// </summary>
        private readonly bool EmergencyMode;

        /// <summary>
        /// Sent one element per exchange, in order; every attempt resends the array from its first
        /// element.
        /// </summary>
        private string[] Lines;

        /// <summary>
        /// Locked on itself because the worker thread appends to it while GetLog may read it from
        /// another thread.
        /// </summary>
        StringBuilder UpgradeLog = new StringBuilder();
        byte[] LargeBuffer = new byte[0x80000];


        /// <summary>
        /// Raised on the worker thread exactly once per DoLogic run, either on success or after the
        /// last failed attempt.
        /// </summary>
        public event EventHandler OnGnetPlusUpgraderEvent;

        /// <summary>
        /// Only stores the settings; the port is not touched until Start.
        /// </summary>
        public GnetPlusUpgrader(string comport, int baudrate, bool emergencyMode, string[] lines)
        {
            this.ComPort = comport;
            this.BaudRate = baudrate;

            this.EmergencyMode = emergencyMode;
            this.Lines = lines;

        }

        /// <summary>
        /// Runs DoLogic on a new foreground thread and returns at once; being a foreground thread,
        /// it keeps the process alive until the upgrade ends.
        /// </summary>
        public void Start()
        {
            System.Threading.Thread upgradeThread = new System.Threading.Thread(
               new System.Threading.ThreadStart(this.DoLogic)
               );

            upgradeThread.Start();
        }

        /// <summary>
        /// A null message signals success; handlers run synchronously on the worker thread.
        /// </summary>
        private void RaiseEvent(string errorMessage)
        {
            if (this.OnGnetPlusUpgraderEvent != null)
            {
                this.OnGnetPlusUpgraderEvent(this, new EventGnetPlusUpgrader(errorMessage));
            }
        }
        /// <summary>
        /// Both writes happen inside one lock, so messages from this upgrader reach Log and
        /// UpgradeLog in the same order.
        /// </summary>
        private void InternalLog(string message)
        {
            lock (this.UpgradeLog)
            {
                ReaderUpdater.Log.Write(message);

                UpgradeLog.AppendLine(message);
            }
        }

        /// <summary>
        /// Returns a snapshot of everything logged so far without clearing the buffer.
        /// </summary>
        public string GetLog()
        {
            string ret;
            lock (this.UpgradeLog)
            {
                ret = UpgradeLog.ToString();
            }

            return ret;
        }

        /// <summary>
        /// Each pass of the loop is one full attempt. errorMessage keeps the reason for the latest
        /// failure, so the final event reports that reason.
        /// </summary>
        private void DoLogic()
        {
            int restarts = 0;
            string errorMessage = "?";

            while (true)
            {
                if (restarts != 0)
                {
                    // Pauses 300 ms between attempts, after the previous attempt's port has been
                    // disposed.
                    System.Threading.Thread.Sleep(300);

                }
                restarts++;
                if (restarts >= MaxRestartCount)
                {
                    InternalLog("Will not try again.");
                    RaiseEvent(errorMessage);
                    return;
                }

                // Leaving the using block, including through continue, disposes the port before
                // the next attempt opens it again.
                using (System.IO.Ports.SerialPort serial = new System.IO.Ports.SerialPort(this.ComPort, BaudRate))
                {
                    serial.Parity = Parity.None;
                    serial.DataBits = 8;
                    serial.StopBits = StopBits.One;
                    serial.Handshake = Handshake.None;
                    // Each Read blocks for at most 2000 ms; SendAndReceive turns the resulting
                    // timeout exception into a failed exchange.
                    serial.ReadTimeout = 2000;

                    try
                    {
                        serial.Open();
                    }
                    catch (System.Exception sysex)
                    {
                        errorMessage = "Failed to open " + this.ComPort + ":" + BaudRate;
                        InternalLog(errorMessage);

                        continue;
                    }

                    InternalLog("Try to enter bootloader mode...");
                    if (!this.EnterBootloaderMode(serial, this.EmergencyMode))
                    {
                        errorMessage = "Failed to enter bootloader mode";
                        continue;
                    }
                    InternalLog("Write firmware...");
                    // A failure here restarts from bootloader entry, so the next attempt sends
                    // every line again from the first.
                    if (!this.UpdateSoftware(serial, Lines))
                    {
                        errorMessage = "Failed to update software";
                        InternalLog(errorMessage);
                        continue;
                    }

                    InternalLog("Leave bootloader mode...");
                    if (!this.LeaveBootloaderMode(serial))
                    {
                        errorMessage = "Failed to leave bootloader mode";
                        InternalLog(errorMessage);
                        continue;
                    }

                    // No error
                    RaiseEvent(null);
                }

                // No error: ready
                break;


            }
        }


        /// <summary>
        /// Sends the three-byte leave command twice, with a one-second pause after each, and reads
        /// no reply; it returns true whenever both writes complete.
        /// </summary>
        private bool LeaveBootloaderMode(SerialPort serialPort)
        {
            byte[] leaveBootloaderMode = new byte[] { 0x02, 0x52, 0x0d };

            for (int i = 0; i < 2; i++)
            {
                serialPort.Write(leaveBootloaderMode, 0, leaveBootloaderMode.Length);

                System.Threading.Thread.Sleep(1000);
            }
            return true;
        }

        /// <summary>
        /// Adds a carriage return to each line, encodes it as ASCII and requires the byte sequence
        /// 0x13 0x06 0x11 before moving on. The first line without that reply ends the method with
        /// false, and an empty array returns true without any exchange.
        /// </summary>
        private bool UpdateSoftware(SerialPort serialPort, string[] lines)
        {
            for (int i = 0; i < lines.Length; i++)
            {
                // The counter is zero-based, so the last of n lines is logged as n-1/n.
                InternalLog("Sending " + i + "/" + lines.Length + " " + lines[i]);
                byte[] dataToWrite = ASCIIEncoding.ASCII.GetBytes(lines[i] + "\r");

                if (!this.SendAndReceive(serialPort, dataToWrite, new byte[] { 0x13, 0x06, 0x11 }, 0))
                {
                    return false;
                }
            }

            return true;

        }

        /// <summary>
        /// Outside emergency mode it first sends a six-byte packet, then three single carriage
        /// returns. Each send is followed by a one-second wait and a discard of the input. Finally
        /// the three-byte command 0x02 'X' 0x0d must be answered by 0x06. Any exception counts as
        /// failure.
        /// </summary>
        private bool EnterBootloaderMode(SerialPort serialPort, bool useEmergencyMode)
        {
            try
            {

                if (!useEmergencyMode)
                {
                    byte[] attemptToExitRunningFirmware = new byte[] { 0x01, 0x00, 0x1f, 0x00, 0xf0, 0x79 };

                    serialPort.Write(attemptToExitRunningFirmware, 0, attemptToExitRunningFirmware.Length);

                    System.Threading.Thread.Sleep(1000);
                    // Discarding after the wait drops whatever the reader sent back, so those
                    // bytes cannot be mistaken for the expected answer later.
                    serialPort.DiscardInBuffer();
                }

                for (int i = 0; i < 3; i++)
                {
                    byte[] sendCarriageReturn = new byte[] { 0x0d };

                    serialPort.Write(sendCarriageReturn, 0, sendCarriageReturn.Length);


                    System.Threading.Thread.Sleep(1000);
                    serialPort.DiscardInBuffer();
                }

                // The 1000 ms pause comes before reading, so at least about 4 s pass before the
                // answer is read, or 5 s outside emergency mode.
                if (SendAndReceive(serialPort,
                    new byte[] { 0x02, (byte)'X', 0x0d },
                    new byte[] { 0x06 },
                    1000))
                {
                    return true;

                }
                return false;
            }
            catch (System.Exception e)
            {
                return false;
            }
        }



        /// <summary>
        /// Accumulates reads until the expected bytes appear anywhere in what has arrived. The read
        /// timeout ends the loop with false. So does a full 1024-byte buffer without them.
        /// </summary>
        private bool SendAndReceive(SerialPort serial,
            byte[] dataToSend, byte[] dataToReceive,
            int extraSleepAfterSend)
        {
            try
            {
                serial.Write(dataToSend, 0, dataToSend.Length);

                if (extraSleepAfterSend > 0)
                {
                    System.Threading.Thread.Sleep(extraSleepAfterSend);
                }

                // Reads fill this buffer at rising offsets, each limited to the space left, so
                // index never goes past 1024.
                byte[] result = new byte[1024];

                int index = 0;

                do
                {
                    // SerialPort.Read returns at least one byte or throws a TimeoutException after
                    // ReadTimeout; that exception ends the loop through the catch.
                    index += serial.Read(result, index, result.Length - index);
                }
                while (!ArrayContains(index, result, dataToReceive) && index < result.Length);

                // Checked again because the loop also ends when the buffer is full, and that case
                // must return false.
                return ArrayContains(index, result, dataToReceive);
            }
            catch (System.Exception ex)
            {
                // Timeouts and port errors are logged by message only, and the exchange fails.
                InternalLog(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Linear search for searchFor in searchIn. A start position must lie below maxPos and
        /// leave room for the whole pattern. Example: with searchFor {0x06} and maxPos 3, positions
        /// 0 to 2 are checked.
        /// </summary>
        private bool ArrayContains(int maxPos, byte[] searchIn, byte[] searchFor)
        {
            for (int j = 0; j <= (searchIn.Length - searchFor.Length) && j < maxPos; j++)
            {
                bool found = true;
                for (int k = 0; k < searchFor.Length; k++)
                {
                    if (searchIn[j + k] != searchFor[k])
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    return true;
                }
            }
            return false;
        }


        private void SmallSleep()
        {
            System.Threading.Thread.Sleep(100);
        }


        /// <summary>
        /// Discards pending input and ignores any exception thrown while doing so.
        /// </summary>
        private void ClearInputBuffer(SerialPort serialPort)
        {
            try
            {
                serialPort.DiscardInBuffer();
            }
            catch (System.Exception ex)
            {
            }
        }

    }
}
