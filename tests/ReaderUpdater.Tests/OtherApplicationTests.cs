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
            Thread.Sleep(200);

            Assert.Equal(1, otherApplication.RunningCount("Sir"));
            Assert.Equal(1, otherApplication.Close("Sir", "Simple Lanririx Reader", "SafeTool", 2000));
            Assert.True(sir.WaitForExit(3000));
            Assert.Equal(0, otherApplication.RunningCount("Sir"));
        }
    }
}
