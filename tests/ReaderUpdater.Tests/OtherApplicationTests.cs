using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ReaderUpdater.Tests
{
    public class OtherApplicationTests
    {
        private readonly OtherApplication otherApplication = new OtherApplication();

        [Fact]
        public void ClosesRunningSir()
        {
            Process sir = Process.Start(StandIns.Sir);
            // Gives the new process time to appear in the process list.
            Thread.Sleep(200);

            Assert.Equal(1, otherApplication.RunningCount("Sir"));
            // Close counts the processes found under all three names; only SIR is running, so it
            // returns 1.
            Assert.Equal(1, otherApplication.Close("Sir", "Simple Lanririx Reader", "SafeTool", 2000));
            Assert.True(sir.WaitForExit(3000));
            Assert.Equal(0, otherApplication.RunningCount("Sir"));
        }

        [Fact]
        public void StartsProgramOfRunEntryOnly()
        {
            // A quoted path followed by an argument tests the split into program and arguments.
            Registry.SetValue(StandIns.RunKey, "ReaderUpdaterTest", "\"" + StandIns.Sir + "\" --minimized");
            try
            {
                // A missing entry starts nothing, which the count of 0 after the pause confirms.
                otherApplication.StartAutoStartedProgram("ReaderUpdaterMissing");
                Thread.Sleep(300);
                Assert.Equal(0, otherApplication.RunningCount("Sir"));

                otherApplication.StartAutoStartedProgram("ReaderUpdaterTest");
                StandIns.PumpUntil(() => otherApplication.RunningCount("Sir") == 1, 3);
                Assert.Equal(1, otherApplication.RunningCount("Sir"));
            }
            finally
            {
                StandIns.RemoveRunValue("ReaderUpdaterTest");
                otherApplication.Close("Sir", "Sir", "Sir", 2000);
            }
        }

        [Fact]
        public void OldSirIsOneBelowTheMinimumVersion()
        {
            try
            {
                // The test assembly's file version is expected to be below MinimumSirVersion.
                Registry.SetValue(StandIns.RunKey, "SafeToolSir", "\"" + typeof(OtherApplicationTests).Assembly.Location + "\"");
                Assert.True(otherApplication.IsUsingOldVersionOfSir());

                // An unquoted path is taken as the whole program path.
                Registry.SetValue(StandIns.RunKey, "SafeToolSir", typeof(object).Assembly.Location);
                Assert.False(otherApplication.IsUsingOldVersionOfSir());
            }
            finally
            {
                StandIns.RemoveRunValue("SafeToolSir");
            }
            // With no Run entry the check returns false.
            Assert.False(otherApplication.IsUsingOldVersionOfSir());
        }
    }
}
