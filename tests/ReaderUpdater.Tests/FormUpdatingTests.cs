using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ReaderUpdater.Tests
{
    /// <summary>
    /// The updates through FormUpdating, as FormMain starts it, against the stand-ins.
    /// </summary>
    public class FormUpdatingTests : IDisposable
    {
        private const string Port = "/dev/ttyUSB7";
        /// <summary>
        /// The tests treat this version as needing the update, while PGM0487 V1.4 counts as already
        /// updated.
        /// </summary>
        private const string OldFirmware = "PGM0487 V1.3";
        private readonly OtherApplication otherApplication = new OtherApplication();
        private Process reader;
        private FormUpdating form;
        private string log;

        public void Dispose()
        {
            CloseForm();
            if (reader != null)
            {
                StandIns.Stop(reader);
            }
            StandIns.RemoveRunValue("SafeToolSir");
            // The same name fills all three name slots of Close, since only SIR needs closing
            // here.
            otherApplication.Close("Sir", "Sir", "Sir", 2000);
        }

        private void CloseForm()
        {
            if (form != null)
            {
                form.Close();
                form.Dispose();
            }
        }

        private Control Find(string name)
        {
            return form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// Shows the form and pumps its messages until the final message; returns that message.
        /// </summary>
        private string Run(string port, bool forceUpdate, bool forceOldSirVersion)
        {
            // Run can be called twice in one test, so the earlier form is closed first.
            CloseForm();
            // Discards earlier log text, so log holds only what this run writes.
            Log.GetNewLogTexts();
            form = new FormUpdating(port, 19200, forceUpdate, forceOldSirVersion);
            form.Show();
            // ButtonOk becomes visible only when the form has finished, whatever the outcome.
            StandIns.PumpUntil(() => Find("ButtonOk").Visible, 90);
            log = Log.GetNewLogTexts();
            return Find("labelUpdatingInformation").Text;
        }

        [Fact]
        public void NormalUpdateClosesSirAndFlashesFoundReader()
        {
            Process.Start(StandIns.Sir);
            reader = StandIns.StartReader(Port, OldFirmware);

            Assert.Equal("Reader was updated successfully.", Run(null, false, false));
            // Counts the single SIR started above.
            Assert.Contains("Closed: 1", log);
            Assert.Contains("Testing " + Port + ":", log);
            Assert.Contains("Upgrading reader on " + Port + "...", log);
            // A successful update ends with DialogResult OK, and the already-updated case ends
            // with Cancel.
            Assert.Equal(DialogResult.OK, ((Button)Find("ButtonOk")).DialogResult);
        }

        [Fact]
        public void AlreadyUpdatedReaderIsLeftAndSirRestarted()
        {
            Registry.SetValue(StandIns.RunKey, "SafeToolSir", StandIns.Sir);
            reader = StandIns.StartReader(Port, "PGM0487 V1.4");

            Assert.Equal("Reader is already updated.", Run(null, false, false));
            Assert.False(Find("PanelSirUpdateInfo").Visible);
            // SIR is restarted from its Run entry, which can take a moment.
            StandIns.PumpUntil(() => otherApplication.RunningCount("Sir") == 1, 3);
            Assert.Equal(1, otherApplication.RunningCount("Sir"));
            Assert.Equal(DialogResult.Cancel, ((Button)Find("ButtonOk")).DialogResult);
        }

        [Fact]
        public void ForcedUpdateFlashesUpdatedReader()
        {
            reader = StandIns.StartReader(Port, "PGM0487 V1.4");

            Assert.Equal("Reader was updated successfully.", Run(null, true, false));
        }

        [Fact]
        public void OldSirShowsWarningInsteadOfRestart()
        {
            Registry.SetValue(StandIns.RunKey, "SafeToolSir", StandIns.Sir);
            reader = StandIns.StartReader(Port, "PGM0487 V1.4");

            // forceOldSirVersion makes the form treat SIR as too old, so the warning panel
            // replaces the restart.
            Run(null, false, true);
            Assert.True(Find("PanelSirUpdateInfo").Visible);
            Assert.Equal(0, otherApplication.RunningCount("Sir"));
        }

        [Fact]
        public void NoReaderIsFound()
        {
            reader = StandIns.StartReader(Port, null);

            Assert.Equal("No reader was found.", Run(null, false, false));
        }

        [Fact]
        public void EmergencyUpdateFlashesChosenPortWithoutSearch()
        {
            reader = StandIns.StartReader(Port, OldFirmware);

            Assert.Equal("Reader was updated successfully.", Run(Port, false, false));
            // A given port skips the search, so no port testing is logged.
            Assert.DoesNotContain("Testing", log);
            Assert.Equal("Reader update failed: Failed to open /dev/ttyUSB6:19200.", Run("/dev/ttyUSB6", false, false));
        }
    }
}
