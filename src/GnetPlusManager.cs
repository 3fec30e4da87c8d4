/*
 * Keeps one serial connection to a card reader and runs request/reply exchanges with it. AutoStart
 * builds candidate lists of port names and baud rates, and AutoDetectNext opens the candidates one
 * by one. Each successful Open sends a silent alive test: its ACK ends the search, and repeated
 * timeouts move on to the next candidate. Incoming bytes flow from the port's OnDataRead through
 * PacketReader into PacketRead, which dispatches on the command byte and, for ACKs, on
 * LargeReadStep, the record of which request is outstanding. Request methods such as TestReader
 * and RequestReaderInfo set that step and start TimeOutTimer, whose handler runs on another thread
 * and resets the step under StepLock. Results go out through OnGnetPlusComEvent and
 * OnGnetPlusReaderEvent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Timers;

namespace ReaderUpdater
{
    public class GnetPlusManager
    {
        #region Variabler

        /// <summary>
        /// Turns the byte stream into packets: Reader_OnDataRead feeds it every received byte, and
        /// a non-null result from ReadByte is a complete packet for PacketRead.
        /// </summary>
        private PacketReader DataPacketReader = new PacketReader();

        /// <summary>
        /// Records which request to the reader is outstanding. HandleAckPacket and
        /// TimeOutTimer_Elapsed branch on it, and Off means no ACK is expected, so one that arrives
        /// is only logged.
        /// </summary>
        public enum LargeReadStepEnum
        {
            Off         = 0,
            SelectCard  = 1,
            ReadBlock   = 2,
            GettingReaderInfo = 3,
            TestingReader   = 4,
            TestingReaderSilent = 5,
            SettingCardDetection = 6,
            ClearKeys = 7,

        }

        /// <summary>
        /// Sub-step within card reading. In the code here it is set by SelectCard and
        /// RequestToReadBlock, reset by StopSearch, AutoStart and ClearReaderKeys, and written into
        /// the packet logs.
        /// </summary>
        public enum SmallReadStepEnum
        {
            Off,
            Request,            // Sender i request mode
            AntiCollision,      // Sender i anti collision mode
            SelectCard,         // Sender selected card mode
            Authenticate,       // Authenticate sector
            ReadBlock,          // Lese blokk
            SetKey,             // Send setting keys to card reader
        }

        /// <summary>
        /// Volatile because the port's data callback, the timer's Elapsed handler and outside
        /// callers read and write these steps on different threads.
        /// </summary>
        protected volatile LargeReadStepEnum LargeReadStep = LargeReadStepEnum.Off;
        protected volatile SmallReadStepEnum SmallReadStep = SmallReadStepEnum.Off;
        /// <summary>
        /// Deadline for the outstanding request; its Elapsed event runs TimeOutTimer_Elapsed on a
        /// thread-pool thread, not on the thread that sent the request.
        /// </summary>
        protected System.Timers.Timer TimeOutTimer = new System.Timers.Timer();
        /// <summary>
        /// Held while an ACK is handled and while the timeout takes the current step, so only one
        /// of the two sees the step and the other finds it Off.
        /// </summary>
        protected readonly object StepLock = new object();
        protected int ClearSectorId;

        protected readonly bool AutoDetectCards;

        /// <summary>
        /// Recorded when an alive test is answered during autodetection; the next AutoStart moves
        /// this port and speed to the front of the search order.
        /// </summary>
        protected string LastSuccessfulPortName;
        protected int LastSuccessfulBaudRate;
        public string ReaderVersion { get; private set; }

        /// <summary>
        /// Set to true by any received packet and to false by Open, Close and a failed alive test;
        /// Close uses it to choose between ReaderDisconnected and PortClosed.
        /// </summary>
        public bool ReaderIsConnected = false;

        /// <summary>
        /// Default baud rates in trial order. AutoStart() passes this array itself, and both other
        /// AutoStart overloads swap entries inside the speed array they hold, so a swap made on
        /// this array carries into later calls.
        /// </summary>
        protected static int[] OriginalPortSpeeds = new int[] { 19200, 38400, 9600 };

        /// <summary>
        /// Upper bound on alive-test sends. TestReader counts its first send as 1, and each timeout
        /// resends while the count is below 3, so there are 3 sends in all before the test fails.
        /// </summary>
        private const int IsAliveTestToTest = 3;
        private int IsAliveTestSendCount = 0;

        private int SectorToRead;
        private int BlockToRead;

        /// <summary>
        /// Number of completed sweeps over every port and speed pair; the search gives up when it
        /// reaches AutoDetectingTriesToDo.
        /// </summary>
        protected int AutoDetectingCount = 0;

        /// <summary>
        /// Search cursor. The name index starts at -1 so the first increment selects index 0. A
        /// speed index below 0 means no search is running, which stops AutoDetectNext and keeps an
        /// answered test from reporting ReaderFound.
        /// </summary>
        protected int AutoDetectingPortNameId = -1;
        protected int AutoDetectingPortSpeedId = -1;
        protected const int AutoDetectingTriesToDo = 3;
        protected string[] PortNames;
        protected int[] PortSpeeds;

        public const byte ButtonPress = 0x4b;
        public const byte CardIn = 0x49;
        public const byte CardRemoved = 0x52;

        protected AsyncronizedSerialPort Reader = new AsyncronizedSerialPort();

        /// <summary>
        /// Milliseconds allowed for ordinary requests; also the new deadline after each ACK or NACK
        /// while a step is active.
        /// </summary>
        protected const int ReadTimeOut = 1500;
        /// <summary>
        /// Milliseconds allowed per alive-test send; with three sends, a port that never answers is
        /// abandoned after about 420 ms.
        /// </summary>
        protected const int IsAliveTestTimeOut = 140;

        /// <summary>
        /// True while a card read is in progress; the timeout handler reads it before resetting the
        /// step and skips all recovery in that case.
        /// </summary>
        protected bool IsReadingCard
        {
            get
            {
                return (
                    this.LargeReadStep == LargeReadStepEnum.SelectCard ||
                    this.LargeReadStep == LargeReadStepEnum.ReadBlock
                    );
            }
        }

        public bool IsOpen
        {
            get
            {
                return Reader.IsOpen;
            }
        }

        public string PortName
        {
            get
            {
                return Reader.PortName;
            }
        }

        public int PortBaudRate
        {
            get
            {
                return Reader.BaudRate;
            }
        }

        #endregion
        #region Events
        public event EventHandler OnGnetPlusReaderEvent;
        public event EventHandler OnGnetPlusComEvent;

        #endregion

        #region Methods

        /// <summary>
        /// Standard construktor
        /// </summary>
        public GnetPlusManager(bool autoDetectCards)
        {
            this.AutoDetectCards = autoDetectCards;

            this.Reader.DtrEnable = false;   // Hard reset etc
            this.Reader.RtsEnable = false;


            
            // Set timer towards this
            TimeOutTimer.Interval = ReadTimeOut;
            // The handler is registered once on this single timer, and Enabled stays false until a
            // request calls RestartReadTimeoutTimer.
            TimeOutTimer.Elapsed += new ElapsedEventHandler(TimeOutTimer_Elapsed);
            TimeOutTimer.Enabled = false;
        }
     
  

        /// <summary>
        /// Closes any current connection, creates a fresh port object with the data handler
        /// attached, and waits up to 1000 ms for the asynchronous open. Returns true once the port
        /// is open and the silent alive test has been sent; whether a reader answers is settled
        /// later by the ACK or the timeout. Any exception in between, including one from an OpenOk
        /// handler, becomes an OpenFailed event and false.
        /// </summary>
        protected bool Open(string portname, int baudrate)
        {
            this.Close();   // Lukk portt vi kan alt være opptatt på

            // A second close attempt, for a port still open after Close, which swallows its own
            // exceptions.
            if (Reader.IsOpen)
            {
                ClosePort();
            }
            // Each call replaces Reader, so PortName and PortBaudRate from now on describe the
            // candidate being tried.
            this.Reader = new AsyncronizedSerialPort(portname, baudrate);   // Gi porten riktig navn
            this.Reader.OnDataRead += new EventHandler(Reader_OnDataRead);

            try
            {
                this.ReaderIsConnected = false;

                // Å åpne usb-to-seriell kan ta veldig lang tid
                // Måtte altså vente litt.
                Log.Write(this, "Open " + this.Reader.PortName + ":" + this.Reader.BaudRate);

                // The lock on o is taken before Reader.Open, so a completion signal given on o
                // under its lock cannot arrive before Monitor.Wait starts waiting. Wait releases
                // the lock while it waits and returns false after 1000 ms without a signal.
                object o = new object();
                lock (o)
                {
                    Reader.Open(o);
                    if (!Monitor.Wait(o, 1000))
                    {
                        Log.Write(this, "Failed to open " + this.Reader.PortName + " before timeout.");
                        this.ClosePort();
                        throw (new System.Exception("Open port timeout!"));
                    }
                    else
                    {
                        Log.Write(this, "Opened " + this.Reader.PortName + " before timeout.");
                    }



                    // The signal only means the open attempt finished, so the port state is
                    // checked again.
                    if (!this.Reader.IsOpen)
                    {
                        ClosePort();
                        throw (new System.Exception("Couldn't open port!"));
                    }
                }

                ComPortEvent(GnetPlusComPortEventType.OpenOk, portname, baudrate);


                // Test silent to start communcation.
                this.TestReader(true);

                
                return true;
            }
            catch (System.Exception ex)
            {
                this.ComPortEvent(GnetPlusComPortEventType.OpenFailed, portname, baudrate);
            }
            return false;
        }


        /// <summary>
        /// Uses the same wait pattern as Open: asks the port to close and waits up to 1000 ms for
        /// the signal, only logging if it does not come.
        /// </summary>
        protected void ClosePort()
        {
            object waitObj = new object();
            lock (waitObj)
            {
                Reader.Close(waitObj);
                if (!Monitor.Wait(waitObj, 1000))
                {
                    Log.Write(this, "Failed to close " + this.Reader.PortName + " before timeout.");
                }
                else
                {
                    Log.Write(this, "Closed " + this.Reader.PortName + " before timeout.");
                }
            }
        }

        /// <summary>
        /// Searches every port name the system reports, using the default speeds.
        /// </summary>
        public void AutoStart()
        {
            AutoStart(
                AsyncronizedSerialPort.GetPortNames(),
                GnetPlusManager.OriginalPortSpeeds
                );
        }

        /// <summary>
        /// Moves the preferred port and speed to the front of the candidate lists before searching.
        /// A value not in a list is prepended in a new array; a value found later in a list is
        /// swapped with element 0. Example: ports {COM1, COM3} with COM3 become {COM3, COM1}, and
        /// with COM7 become {COM7, COM1, COM3}. Speed 115200 gives {115200, 19200, 38400, 9600}.
        /// </summary>
        public void AutoStart(string defaultport, int defaultspeed)
        {
            string[] portnames = AsyncronizedSerialPort.GetPortNames();
            int[] portspeeds = GnetPlusManager.OriginalPortSpeeds;


            int tc = Array.IndexOf(portnames, defaultport);
            if (tc < 0)
            {
                string[] newportnames = new string[portnames.Length + 1];
                Array.Copy(portnames, 0, newportnames, 1, portnames.Length);
                newportnames[0] = defaultport;
                
                portnames = newportnames;      // Write new string on old port names
            }
            else if (tc > 0)
            {
                // Swap first and found one
                string tname = portnames[0];
                portnames[0] = portnames[tc];
                portnames[tc] = tname;
            }

            // A speed found at an index above 0 is swapped inside OriginalPortSpeeds itself; for
            // example, 38400 leaves the shared array as {38400, 19200, 9600}.
            tc = Array.IndexOf(portspeeds, defaultspeed);
            if (tc < 0)
            {
                int[] newportspeeds = new int[portspeeds.Length + 1];
                Array.Copy(portspeeds, 0, newportspeeds, 1, portspeeds.Length);
                newportspeeds[0] = defaultspeed;

                portspeeds = newportspeeds;      // Write new string on old port names
            } 
            else if (tc > 0)
            {
                int tspeed = portspeeds[0];
                portspeeds[0] = portspeeds[tc];
                portspeeds[tc] = tspeed;
            }



            AutoStart(
                portnames,
                portspeeds
                );
        }


        /// <summary>
        /// Automatic detect GNET reader
        /// </summary>
        /// <param name="portnames">COM ports like COM1</param>
        /// <param name="baudrates">Speeds of port</param>
        public void AutoStart(
            string[] portnames,
            int[] baudrates
            )
        {
            // Stops any pending deadline, so a timeout from an earlier request cannot act while
            // the new search starts.
            this.StopReadTimeoutTimer();
            this.ReaderVersion = "";

            // Builds comma-separated lists of the candidates, used only for the log line.
            string tstr = "";
            string tstr2 = "";
            foreach (string tp in portnames)
            {
                if (tstr != "")
                {
                    tstr += ", ";
                }
                tstr += tp;
            }
            foreach (int ti in baudrates)
            {
                if (tstr2 != "")
                {
                    tstr2 += ", ";
                }
                tstr2 += ti;
            }
            Log.Write(this, "Start autodetecting. Ports: " + tstr + " Baud-rates: " + tstr2);

            // Bruk disse verdiene i Close etc
            this.PortNames = portnames;
            this.PortSpeeds = baudrates;

            // With no port names there is nothing to try, so the search ends at once with
            // NoReaderFound.
            if (
                this.PortNames == null ||
                this.PortNames.Length == 0
                )
            {
                this.Close();
                this.ComPortEvent(GnetPlusComPortEventType.NoReaderFound, null, 0);
                return;
            }

            if (this.IsOpen)
            {
                this.Close();
            }

            SmallReadStep = SmallReadStepEnum.Off;

            // Sets the cursor so the first AutoDetectNext step lands on port 0 at speed 0; the
            // speed index of 0 also marks the search as running.
            this.AutoDetectingPortNameId = -1;
            this.AutoDetectingPortSpeedId = 0;
            this.AutoDetectingCount = 0;

            // Legg til en forsøksport først
            if (this.LastSuccessfulPortName != null)
            {
                // Swaps the last working pair to the front of the given arrays, changing the
                // caller's arrays; a value that is absent or already first stays where it is.
                int tpos = Array.IndexOf(PortNames, LastSuccessfulPortName);

                if (tpos > 0)
                {
                    string t = PortNames[0];

                    PortNames[0] = PortNames[tpos];
                    PortNames[tpos] = t;
                }


                tpos = Array.IndexOf(PortSpeeds, LastSuccessfulBaudRate);

                if (tpos > 0)
                {
                    int t = PortSpeeds[0];

                    PortSpeeds[0] = PortSpeeds[tpos];
                    PortSpeeds[tpos] = t;
                }

            }


            AutoDetectNext();
        }

        /// <summary>
        /// Advances the cursor and tries candidates until Open succeeds or the search ends. Ports
        /// vary fastest: with two ports and three speeds the order is (0,0), (1,0), (0,1), (1,1),
        /// (0,2), (1,2), and after three such sweeps (18 attempts) NoReaderFound is raised. A
        /// successful Open only ends this loop. If the alive test then times out,
        /// TimeOutTimer_Elapsed calls this method again for the next candidate.
        /// </summary>
        protected void AutoDetectNext()
        {
            while (true)
            { 
                // Closes the previous candidate without events, then ends the search if StopSearch
                // or a found reader has set the speed index to -1.
                Close(
                    true        // Silent
                    ); 

                // Avbryt søk i case den ikke virker
                if (AutoDetectingPortSpeedId < 0)
                {
                    Log.Write(this, "Autodetecting cancelled");

                    this.Close();
                    this.ComPortEvent(GnetPlusComPortEventType.NoReaderFound, null, 0);
                    return;
                }

                AutoDetectingPortNameId++;
                if (AutoDetectingPortNameId >= PortNames.Length)
                {
                    AutoDetectingPortNameId = 0;
                    AutoDetectingPortSpeedId++;
                    if (AutoDetectingPortSpeedId >= PortSpeeds.Length)
                    {
                        // A full sweep over every pair is done; it is counted, and the search
                        // starts again from the first pair until the tries are used up.
                        AutoDetectingCount++;
                        if (AutoDetectingCount >= GnetPlusManager.AutoDetectingTriesToDo)
                        {
                            Log.Write(this, "Autodetecting cancelling due to many retries");

                            AutoDetectingPortNameId = AutoDetectingPortSpeedId = -1;
                            this.Close();
                            this.ComPortEvent(GnetPlusComPortEventType.NoReaderFound, null, 0);
                            return;
                        }
                        AutoDetectingPortNameId = 0;
                        AutoDetectingPortSpeedId = 0;
                    }
                }

                // Open returns false on failure, and any exception here also moves on to the next
                // candidate.
                try
                {
                    Log.Write(this, "Trying to autodetecting on " + PortNames[AutoDetectingPortNameId]
                        + ":" + PortSpeeds[AutoDetectingPortSpeedId]
                        + " Try: " + (1 + AutoDetectingCount) + "/" + GnetPlusManager.AutoDetectingTriesToDo);
                    ComPortEvent(GnetPlusComPortEventType.TryingPort, PortNames[AutoDetectingPortNameId], PortSpeeds[AutoDetectingPortSpeedId]);
                    if (Open(PortNames[AutoDetectingPortNameId], PortSpeeds[AutoDetectingPortSpeedId]))
                    {
                        break;  // Success
                    }
                }
                catch (System.Exception ex)
                {
                    // Test next
                }
            }

        }

        /// <summary>
        /// Stops everything and always returns 0.
        /// </summary>
        public int ReleaseReader()
        {
            Stop();
            return 0;
        }


        /// <summary>
        /// Stops communication in normal way
        /// </summary>
        public void Stop()
        {
            Stop(false);
        }

        /// <summary>
        /// Ends any search or outstanding step, then closes the port; silent suppresses the close
        /// event.
        /// </summary>
        public void Stop(bool silent)
        {
            StopSearch();
            this.Close(silent);
        }

        /// <summary>
        /// Marks the search as stopped and clears both steps. A late ACK is then only logged, and a
        /// timeout that still fires finds Off and does nothing beyond logging.
        /// </summary>
        public void StopSearch()
        {
            this.AutoDetectingPortNameId = this.AutoDetectingPortSpeedId = -1;
            LargeReadStep = LargeReadStepEnum.Off;
            SmallReadStep = SmallReadStepEnum.Off;
        }

        protected void Close()
        {
            Close(false);
        }

        /// <summary>
        /// Acts only on an open port. The event reports ReaderDisconnected if a packet has arrived
        /// since opening and PortClosed otherwise; silent suppresses the event but not the log
        /// line. Exceptions, including those from event handlers, are swallowed, so callers cannot
        /// tell whether the close succeeded.
        /// </summary>
        protected void Close(bool silent)
        {
            try
            {

                if (IsOpen)
                {

                    if (this.ReaderIsConnected)
                    {
                        if (!silent)
                        {
                            ComPortEvent(GnetPlusComPortEventType.ReaderDisconnected, Reader.PortName, Reader.BaudRate);
                        }
                        Log.Write(this, "Reader disconnected");
                    }
                    else
                    {
                        if (!silent)
                        {

                            ComPortEvent(GnetPlusComPortEventType.PortClosed, Reader.PortName, Reader.BaudRate);
                        }
                        Log.Write(this, "Port " + Reader.PortName + " closed.");
                    }

                    // Cleared before the port is closed, so IsReaderConnected and a later Close
                    // see no reader.
                    this.ReaderIsConnected = false;

                    try
                    {
                        ClosePort();
                    }
                    catch (System.Exception exx)
                    {
                    }
                }
            }
            catch (System.Exception ex)
            {
            }
        }


        /// <summary>
        /// Feed received bytes to the packet reader
        /// </summary>
        private void Reader_OnDataRead(object sender, EventArgs e)
        {
            // Runs on the thread that raises OnDataRead. StartReadBytes and StopReadBytes bracket
            // each chunk, and a chunk holding several complete packets dispatches each of them in
            // order.
            DataPacketReader.StartReadBytes();

            // The event data must be an AsyncronizedSerialPortDataRead; any other type throws
            // here.
            AsyncronizedSerialPortDataRead dataRead = (AsyncronizedSerialPortDataRead)e;

            foreach (byte b in dataRead.Data)
            {
                Packet p = DataPacketReader.ReadByte(b);
                if (p != null)
                {
                    PacketRead(p);
                }
            }

            DataPacketReader.StopReadBytes();
        }

        /// <summary>
        /// Ignores a null packet or a closed port without error. A failed write closes the
        /// connection with the non-silent Close, which raises a close event.
        /// </summary>
        private void Send(Packet p)
        {
            if (p == null)
            {
                return;
            }

            if (!Reader.IsOpen)
            {
                return;
            }

            Log.Write(this, "Sending packet " + p.ToString(true) + " State: " + LargeReadStep + " " + SmallReadStep);

            try
            {
                byte[] raw = p.RawPacketData;
                Reader.Write(raw, 0, raw.Length);
            }
            catch (System.Exception ex)
            {
                Close();
            }
        }

        /// <summary>
        /// These helpers address every packet to 0.
        /// </summary>
        private void Send(byte command)
        {
            Packet p = new Packet();
            p.Address = 0;
            p.Command = command;
            Send(p);
        }

        private void Send(byte command, byte[] data)
        {
            Packet p = new Packet();
            p.Address = 0;
            p.Command = command;
            p.Data = data;
            Send(p);
        }



        /// <summary>
        /// Do logic of which packet we received
        /// </summary>
        /// <param name="p"></param>
        private void PacketRead(Packet p)
        {
            // Any packet produced by the packet reader marks the reader as connected, whatever its
            // command.
            this.ReaderIsConnected = true;

            try
            {
                Log.Write(this, "Got packet type " + p.Command + " State: " + LargeReadStep + " " + this.SmallReadStep);
                
                // Until we have got on card we want to obstruct
                if (this.LargeReadStep != LargeReadStepEnum.Off)
                {
                    // Questions from reader
                    if (p.Command == 0x06 ||    // Ack
                        p.Command == 0x15)      // Nack
                    {
                        // While a request is outstanding, an ACK or NACK restarts the deadline at
                        // ReadTimeOut (1500 ms), even during an alive test that began with 140 ms.
                        this.RestartReadTimeoutTimer();
                    }
                }

                if (p.Command == 0x06)
                {
                    // Taken with the timeout's step change, so that only one of them ends a step.
                    lock (StepLock)
                    {
                        HandleAckPacket(p);
                    }
                }
                else if (p.Command == 0x15)
                {
                    HandleNackPacket();
                }
                else if (p.Command == 0x12)
                {
                    HandleReaderEventPacket(p);
                }
                else
                {
                    // Just ignore unknown packets
                }
            }
            catch (System.Exception ex)
            {
                // Handler exceptions, such as the unknown-step exception from HandleAckPacket, are
                // logged and not rethrown, so the rest of the chunk is still processed.
                if (p != null)
                {
                    Log.Write(this,
                        "Error on handling packet " + p.ToString() + " State: " + LargeReadStep 
                        + ", " + SmallReadStep 
                            + " Message: " + ex.Message
                        );
                }
                Log.Write(this,
                    "Stack trace: " + ex.StackTrace
                    );
            }

        }


    
        /// <summary>
        /// Do logic on receiving an ack packet
        /// </summary>
        /// <param name="p"></param>
        private void HandleAckPacket(Packet p)
        {
            // Completes the request named by LargeReadStep. The branches for reader info, tests,
            // card detection and key clearing return the step to Off, so a second ACK for the same
            // request is only logged.
            if (LargeReadStep == LargeReadStepEnum.ReadBlock ||
                LargeReadStep == LargeReadStepEnum.SelectCard)
            {
                HandlePacketToReadCard(p);
            }
            else if (LargeReadStep == LargeReadStepEnum.GettingReaderInfo)
            {
                try
                {
                    // The ACK data are read as ASCII text; a failure here, such as null data,
                    // skips the ReaderInfo event, and the step still ends.
                    string readerinfo = Encoding.ASCII.GetString(p.Data);
                    ReaderVersion = readerinfo;

                    ReaderEvent(GnetPlusReaderEventType.ReaderInfo, readerinfo);
                }
                catch (System.Exception exx)
                {
                    // Ignore: just stop
                }
                LargeReadStep = LargeReadStepEnum.Off;
            }
            else if (LargeReadStep == LargeReadStepEnum.TestingReader ||
                LargeReadStep == LargeReadStepEnum.TestingReaderSilent)
            {
                // Check which version it is
                try
                {
                    // Only the silent test stores the ACK data as ReaderVersion; the non-silent
                    // test raises ReaderAlive below instead.
                    if (LargeReadStep == LargeReadStepEnum.TestingReaderSilent)
                    {
                        string readerinfo = Encoding.ASCII.GetString(p.Data);
                        ReaderVersion = readerinfo;
                    }
                }
                catch (System.Exception exx)
                {
                    // Ignore: just stop
                }



                // Call event or not if in autodetecting mode
                if (LargeReadStep != LargeReadStepEnum.TestingReaderSilent)
                {
                    ReaderEvent(GnetPlusReaderEventType.ReaderAlive);
                }

                LargeReadStep = LargeReadStepEnum.Off;

                // Stops the deadline that PacketRead has just restarted, so no timeout follows an
                // answered test.
                this.StopReadTimeoutTimer();

                // If a success, handle this
                if (AutoDetectingPortNameId >= 0 &&
                    AutoDetectingPortSpeedId >= 0
                    )
                {
                    // Only during autodetection: remembers the working pair for the next
                    // AutoStart, reports ReaderFound and marks the search as finished.
                    this.LastSuccessfulPortName = this.Reader.PortName;
                    this.LastSuccessfulBaudRate = this.Reader.BaudRate;

                    ComPortEvent(GnetPlusComPortEventType.ReaderFound, Reader.PortName, Reader.BaudRate);
                    AutoDetectingPortNameId = AutoDetectingPortSpeedId = -1;
                }
            }
            else if (LargeReadStep == LargeReadStepEnum.SettingCardDetection)
            {
                // Only call reader event if response from test response
                ReaderEvent(GnetPlusReaderEventType.CardDetectionOn);

                LargeReadStep = LargeReadStepEnum.Off;
            }
            else if (LargeReadStep == LargeReadStepEnum.ClearKeys)
            {
                ReaderEvent(GnetPlusReaderEventType.KeysDeleted);

                LargeReadStep = LargeReadStepEnum.Off;
            }
            else if (LargeReadStep == LargeReadStepEnum.Off)
            {
                // Reached by an ACK with no outstanding request, for example after a timeout has
                // already ended the step.
                Log.Write(this, "Got unexpected packet in off mode: " + p.ToString(true));
            }
            else
            {
                throw new System.Exception("Unknown large state: " + LargeReadStep);
            }
        }

        /// <summary>
        /// Do logic on receiving ACK packet in a read card situation
        /// </summary>
        /// <param name="p"></param>
        private void HandlePacketToReadCard(Packet p)
        {
        }

        /// <summary>
        /// Do logic on receiving NACK packet
        /// </summary>
        private void HandleNackPacket()
        {
        }

        private void HandleReaderEventPacket(Packet p)
        {
        }

   


        /// <summary>
        /// Write request to read the block where 
        /// sector login is successfully given
        /// </summary>
        /// <param name="blockid"></param>
        private void RequestToReadBlock(
            byte blockid
            )
        {
            // Sets the small step before sending command 0x24 with the block number as its only
            // data byte; no deadline is started here.
            Log.Write(this, "Reading block " + blockid);
            this.SmallReadStep = SmallReadStepEnum.ReadBlock;

            Send(0x24, new byte[] { blockid });
            
            NotifyReadProcessing("Reading block: " + this.SectorToRead + ":" + this.BlockToRead);
        }

        protected void NotifyReadProcessing(string debugData)
        {
            Log.Write(this, debugData);
        }




        /// <summary>
        /// Sends command 0x2b with an 8-byte payload: 0x60, the key number, then six bytes of 0xfe.
        /// Example: keyid 3 gives 60 03 FE FE FE FE FE FE.
        /// </summary>
        protected void ClearKey(int keyid)
        {
            // A-key and B-key of the stuff should be erased
            byte[] kdata = new byte[8];

            kdata[0] = 0x60; // Is A key
            // The cast keeps only the low byte, so keyid 259 is sent as 3.
            kdata[1] = (byte)keyid;	// Key number

            for (int i = 2; i < kdata.Length; i++)
            {
                // Just to make sure the key now is wrong
                kdata[i] = 0xfe;
            }

            this.Send(0x2b, kdata);
        }

        /// <summary>
        /// Sends command 0x3f only when the manager was built with autoDetectCards, and otherwise
        /// just logs. The ACK raises CardDetectionOn; a timeout raises CardDetectionFailed.
        /// </summary>
        protected void StartCardDetection()
        {
            if (this.AutoDetectCards)
            {
                this.RestartReadTimeoutTimer();

                this.LargeReadStep = LargeReadStepEnum.SettingCardDetection;
                this.Send(0x3f);
            }
            else
            {
                Log.Write(this, "Ignoring setting card detection");
            }
        }



        /// <summary>
        /// Raiser an event about the comport
        /// </summary>
        /// <param name="t"></param>
        protected void ComPortEvent(GnetPlusComPortEventType t, string com, int speed)
        {
            // Handlers run synchronously on the calling thread, which may be the data thread or
            // the timer thread, and their exceptions propagate to the caller.
            if (this.OnGnetPlusComEvent != null)
            {
                this.OnGnetPlusComEvent(this, new EventComPort(t, com, speed));
            }
        }

        /// <summary>
        /// Rassier en avent om leseren
        /// </summary>
        /// <param name="r"></param>
        protected void ReaderEvent(GnetPlusReaderEventType r)
        {
            ReaderEvent(r, null);
        }


        /// <summary>
        /// Unlike ComPortEvent, exceptions from handlers are swallowed, so they cannot disturb
        /// packet handling or the timeout logic.
        /// </summary>
        protected void ReaderEvent(GnetPlusReaderEventType r, string readerinfo)
        {
            try
            {
                if (this.OnGnetPlusReaderEvent != null)
                {
                    this.OnGnetPlusReaderEvent(this, new EventReader(r, readerinfo));
                }
            }
            catch (System.Exception ex) { }
        }

        #endregion


        /// <summary>
        /// Runs on a thread-pool thread when the outstanding request gets no ACK or NACK in time.
        /// It ends the step, then retries an alive test, moves to the next autodetect candidate, or
        /// reports the failure that matches the old step; a card read simply ends.
        /// </summary>
        private void TimeOutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Log.Write(this, "Got time out in state " + LargeReadStep);


            // Read before the step is reset, because IsReadingCard depends on LargeReadStep.
            bool isreadingcard = IsReadingCard;

            this.StopReadTimeoutTimer();

            LargeReadStepEnum oldreadstep;
            // Taking the step and setting Off under StepLock pairs with HandleAckPacket. If the
            // ACK was handled first, oldreadstep is Off and no branch below runs; if this ran
            // first, the ACK finds Off and is only logged.
            lock (StepLock)
            {
                oldreadstep = LargeReadStep;

                // Not too manu resends
                this.LargeReadStep = LargeReadStepEnum.Off;
            }
            if (!isreadingcard)
            {

                if (oldreadstep == LargeReadStepEnum.TestingReader ||
                    oldreadstep == LargeReadStepEnum.TestingReaderSilent
                    )
                {
                    // Retry: restore the test step, allow another 140 ms and send command 0x00.
                    // Example: the count is 1 after TestReader, so the first timeout sends try 2,
                    // the second sends try 3, and the third falls through to failure.
                    if (IsAliveTestSendCount < IsAliveTestToTest)
                    {
                        this.IsAliveTestSendCount++;

                        Log.Write(this, "Sending is alive test: " + this.IsAliveTestSendCount);

                        this.LargeReadStep = oldreadstep;
                        this.RestartReadTimeoutTimer(IsAliveTestTimeOut);

                        Send(0x00);

                        return;
                    }


                    // If we are in autodetecting mode, try next
                    if (AutoDetectingPortNameId >= 0 &&
                        AutoDetectingPortSpeedId >= 0)
                    {
                        // The candidate failed its test; AutoDetectNext closes it silently and
                        // opens the next one, all on this timer thread.
                        AutoDetectNext();
                    }
                    else
                    {
                        // Outside autodetection, a failed non-silent test only raises an event,
                        // while a failed silent test closes the port and reports
                        // ReaderDisconnected directly.
                        if (oldreadstep == LargeReadStepEnum.TestingReader)
                        {
                            this.ReaderIsConnected = false;
                            ReaderEvent(GnetPlusReaderEventType.ReaderAliveTestFailed);
                        }
                        else if (oldreadstep == LargeReadStepEnum.TestingReaderSilent)
                        {
                            this.ReaderIsConnected = false;
                            this.ClosePort();

                            this.ComPortEvent(GnetPlusComPortEventType.ReaderDisconnected, Reader.PortName, Reader.BaudRate);

                            Log.Write(this, "Reader disconnected");
                        }
                    }
                }
                else if (oldreadstep == LargeReadStepEnum.SettingCardDetection)
                {
                    // These steps have no retry; each one reports its own failure event.
                    ReaderEvent(GnetPlusReaderEventType.CardDetectionFailed);
                }
                else if (oldreadstep == LargeReadStepEnum.GettingReaderInfo)
                {
                    ReaderEvent(GnetPlusReaderEventType.GetReaderInfoFailed);
                }
                else if (oldreadstep == LargeReadStepEnum.ClearKeys)
                {
                    ReaderEvent(GnetPlusReaderEventType.KeysDeletedFailed);
                }

            }
        }


        protected void RestartReadTimeoutTimer()
        {
            RestartReadTimeoutTimer(ReadTimeOut);
        }

        /// <summary>
        /// Disabling before changing Interval and enabling again starts a full new interval from
        /// now. The Elapsed handler disables the timer first, so the default AutoReset does not
        /// make it keep firing.
        /// </summary>
        protected void RestartReadTimeoutTimer(int interval)
        {
            this.TimeOutTimer.Enabled = false;

            this.TimeOutTimer.Interval = interval;

            this.TimeOutTimer.Enabled = true;
        }

        protected void StopReadTimeoutTimer()
        {
            this.TimeOutTimer.Enabled = false;
        }

        /// <summary>
        /// Starts an alive test: command 0x01 with a 140 ms deadline and the send count set to 1.
        /// Silent mode skips the ReaderAlive event, stores the reply text as ReaderVersion and
        /// closes the port on failure; Open uses it to probe each candidate.
        /// </summary>
        public void TestReader(bool testSilent)
        {
            RestartReadTimeoutTimer(IsAliveTestTimeOut);

            if (testSilent)
            {
                LargeReadStep = LargeReadStepEnum.TestingReaderSilent;
            }
            else
            {
                LargeReadStep = LargeReadStepEnum.TestingReader;
            }

            Log.Write(this, "Sending first is alive test: ");
            IsAliveTestSendCount = 1;
            Send(0x01);
        }

        /// <summary>
        /// Clears key 0 only, through ClearKey; the ACK raises KeysDeleted and a timeout raises
        /// KeysDeletedFailed.
        /// </summary>
        public void ClearReaderKeys()
        {
            this.RestartReadTimeoutTimer();

            this.LargeReadStep = LargeReadStepEnum.ClearKeys;
            this.SmallReadStep = SmallReadStepEnum.Off;

            this.ClearSectorId = 0;
            this.ClearKey(0);
        }

        /// <summary>
        /// Sends command 0x01, the same command as the alive test; here the ACK data become
        /// ReaderVersion and a ReaderInfo event.
        /// </summary>
        public void RequestReaderInfo()
        {
            this.RestartReadTimeoutTimer();
            
            LargeReadStep = LargeReadStepEnum.GettingReaderInfo;
            Send(0x01);
        }

        /// <summary>
        /// Alert reader that cards should be read
        /// </summary>
        public void SelectCard()
        {
            // Starts a card read with command 0x20; its ACK goes to HandlePacketToReadCard, and a
            // timeout only returns the step to Off.
            LargeReadStep = LargeReadStepEnum.SelectCard;
            SmallReadStep = SmallReadStepEnum.Request;

            Send(0x20);

            RestartReadTimeoutTimer();
        }



        /// <summary>
        /// True only when the port is open and a packet has arrived since it was opened.
        /// </summary>
        public bool IsReaderConnected()
        {
            return this.IsOpen && this.ReaderIsConnected;
        }

        public bool IsRequestingExtraTimeout()
        {
            return false;
        }
    }
}
