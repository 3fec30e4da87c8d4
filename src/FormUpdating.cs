/*
 * Runs a reader firmware update behind a small dialog while a worker thread does the blocking
 * work. The thread closes another running application, then either searches for a reader through
 * GnetManager or, in emergency mode, upgrades straight away on the given port. Search events
 * decide whether the firmware needs an update, and upgrader events report the result. Every status
 * change goes through SetStatusAsync to SetStatus on the UI thread. A final message stops the
 * timer, enables closing, and then either shows the panel about the old application or starts that
 * application again. CheckSirVersionOnEnd is set by the event handlers before that final SetStatus
 * reads it.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using ReaderUpdater.GnetPlus;
using static ReaderUpdater.GnetStatic;

namespace ReaderUpdater
{
    public partial class FormUpdating : Form
    {
        /// <summary>
        /// A null Port means the reader is searched for. Otherwise Port and Baud are passed to the
        /// upgrader unchanged.
        /// </summary>
        private string Port { get; set; }
        private int Baud { get; set; }
        /// <summary>
        /// Shows the old-version panel even when the version check passes, but only when
        /// CheckSirVersionOnEnd is set.
        /// </summary>
        private bool ForceOldSirVersion;

        private bool UseEmergencyMode {
            get { return (Port != null); }
        }

        /// <summary>
        /// Set for "no reader", "already updated" and success, never for failure. On failure
        /// SetStatus skips the version check and goes straight to starting the program.
        /// </summary>
        private bool CheckSirVersionOnEnd = false;
        private readonly bool ForceUpdate;

        private string FinalSuccessMessage = "Reader was updated successfully.";
        /// <summary>
        /// Matched as a substring of the reported reader version. Any version string that contains
        /// it is treated as needing the update.
        /// </summary>
        private string OldFirmwareVersion = "PGM0487 V1.3";
        OtherApplication otherApplication = new OtherApplication();

        public FormUpdating(string port, int baudrate, bool forceUpdate, bool forceOldSirVersion)
        {
            InitializeComponent();

            Port = port;
            Baud = baudrate;
            ForceUpdate = forceUpdate;
            ForceOldSirVersion = forceOldSirVersion;

            ButtonOk.Visible = false;
            GnetManager.OnGnetPlusComEvent += GnetManager_OnGnetPlusComEvent;

            // The close, search and upgrade steps block, so they run on a worker thread. This lets
            // the form show while they work, and every UI change then goes through Invoke, which
            // needs the window handle from the start.
            CreateHandle();
            Thread updateThread = new Thread(DoStartLogic);
            updateThread.Start();
        }

        private void FormUpdating_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Unsubscribes so that search events raised after the dialog closes no longer reach
            // this form.
            GnetManager.OnGnetPlusComEvent -= GnetManager_OnGnetPlusComEvent;
        }

        private void GnetManager_OnGnetPlusComEvent(object sender, EventArgs e)
        {
            var eventArgs = (EventComPort)e;
            if (eventArgs.Type == GnetPlusComPortEventType.NoReaderFound)
            {
                CheckSirVersionOnEnd = true;
                SetStatusAsync("No reader was found.", true);
                return;
            }
            if (eventArgs.Type == GnetPlusComPortEventType.TryingPort)
            {
                SetStatusAsync("Testing " + eventArgs.ComPort + ":" + eventArgs.Speed + "...", false);
                return;
            }
            if (eventArgs.Type == GnetPlusComPortEventType.ReaderFound)
            {
                // For example, a reader whose version lacks this text ends with "already updated"
                // unless ForceUpdate is set. If the version contains the text, the code falls
                // through to the update.
                if (!GnetManager.ReaderVersion.Contains(OldFirmwareVersion) && !ForceUpdate)
                {
                    GnetManager.Stop(true);
                    CheckSirVersionOnEnd = true;
                    SetStatusAsync("Reader is already updated.", true);
                    return;
                }
                Log.Write("Reader detected on " + eventArgs.ComPort + ":" + eventArgs.Speed + ". Version: " + GnetManager.ReaderVersion);
                // Searching is stopped before the upgrade starts on the port and speed where the
                // reader was found.
                GnetManager.Stop(true);
                StartUpdate(eventArgs.ComPort, eventArgs.Speed);
            }
        }

        private void StartUpdate(string port, int baudrate)
        {
            StartProgressBarAsync();
            SetStatusAsync("Upgrading reader on " + port + "...", false);
            var readerHexFile = new ReaderHexFile();

            // The emergency flag is passed on. In search mode it is false even though the port
            // came from the search.
            var upgrader = new GnetPlusUpgrader(port, baudrate, UseEmergencyMode, readerHexFile.Lines);
            upgrader.OnGnetPlusUpgraderEvent += upgrader_OnGnetPlusUpgraderEvent;
            upgrader.Start();
        }

        private void StartProgressBarAsync()
        {
            try {
                // Invoke blocks until the UI thread has run the method. Its exceptions are
                // ignored, so the worker goes on.
                Invoke (new VoidDelegate(StartProgressBar));
            }
            catch (Exception) {}
        }

        private void StartProgressBar()
        {
            // The bar leaves the designer's Marquee style. With a Maximum of 45 and a 1000 ms
            // timer, it fills in about 45 seconds.
            progressBarUpdating.Style = ProgressBarStyle.Continuous;
            UpdateTimer.Enabled = true;
        }

        public void DoStartLogic()
        {
            Log.Write(this, "Starting.");

            SetStatusAsync("Preparing...", false);
            var processesRunning = otherApplication.RunningCount("Sir");
            Log.Write(this, string.Format("Running: {0}", processesRunning));
            if (processesRunning > 0) {
                Log.Write(this, "Closing SIR.");
            }
            var processesClosed = otherApplication.Close("Sir", "Simple Lanririx Reader", "SafeTool", 2000);
            Log.Write(this, string.Format("Closed: {0}", processesClosed));

            if (!UseEmergencyMode)
            {
                SetStatusAsync("Searching for reader...", false);
                GnetManager.AutoStart();
            }
            else
            {
                StartUpdate(Port, Baud);
            }
        }

        private void upgrader_OnGnetPlusUpgraderEvent(object sender, EventArgs e)
        {
            var upgraderEventArgs = (EventGnetPlusUpgrader)e;
            try
            {
                string result;
                // A null error message counts as success. Any other text is shown after "Reader
                // update failed: ".
                if (upgraderEventArgs.ErrorMessage == null)
                {
                    result = FinalSuccessMessage;
                    CheckSirVersionOnEnd = true;
                }
                else
                {
                    result = "Reader update failed: " + upgraderEventArgs.ErrorMessage + ".";
                }
                SetStatusAsync(result, true);
            }
            catch (Exception)
            {
            }
        }

        #region Delegates

        private delegate void StringArgsDelegate(string a, bool finalMessage);
        private delegate void VoidDelegate();

        #endregion

        #region UI Members

        /// <summary>
        /// Runs on the UI thread only, reached through SetStatusAsync from the worker or event
        /// threads.
        /// </summary>
        private void SetStatus(string endResult, bool finalMessage)
        {
            labelUpdatingInformation.Text = endResult;
            Log.Write(endResult);

            if (finalMessage)
            {
                UpdateTimer.Enabled = false;

                ControlBox = true;
                ButtonOk.Visible = true;
                ButtonOk.Focus();
                progressBarUpdating.Style = ProgressBarStyle.Continuous;
                progressBarUpdating.Minimum = 0;
                progressBarUpdating.Maximum = 1;
                progressBarUpdating.Value = 1;
                Text = "Done";

                // An exact string match against the success text is the only way the dialog
                // returns OK. Every other result keeps the designer's Cancel.
                if (endResult == FinalSuccessMessage)
                {
                    ButtonOk.DialogResult = DialogResult.OK;
                }

                if (CheckSirVersionOnEnd)
                {
                    if (otherApplication.IsUsingOldVersionOfSir() || ForceOldSirVersion)
                    {
                        PanelSirUpdateInfo.Visible = true;
                        // Grows the window from its 67-pixel client height so that the panel,
                        // which ends at 182 pixels, becomes visible. Returning here means the
                        // program is not started.
                        Height = 213;
                        return;
                    }
                }

                Log.Write(this, "Starting SIR...");
                otherApplication.StartAutoStartedProgram("SafeToolSir");
                Log.Write(this, "Finished.");
            }
        }

        private void SetStatusAsync(string text, bool finalMessage)
        {
            try
            {
                // If the form has no handle or has been disposed, Invoke throws and the status
                // change is dropped.
                Invoke(new StringArgsDelegate(SetStatus), text, finalMessage);
            }
            catch (Exception) {}
        }

        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            // Adds one step each second until Maximum. The next tick then switches back to Marquee
            // and stops the timer.
            if (progressBarUpdating.Value < progressBarUpdating.Maximum)
            {
                progressBarUpdating.Value += 1;
            }
            else
            {
                progressBarUpdating.Style = ProgressBarStyle.Marquee;
                UpdateTimer.Enabled = false;
            }
        }

        private void LinkLabelLanririxSupport_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("http://lanririx.co.uk/support/installation_of_card_reader");
        }

        #endregion
    }
}
