using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReaderUpdater.Tests
{
    /// <summary>
    /// Starts and ends the stand-ins from stubs/ (built by stubs/standins.sh) for one test.
    /// </summary>
    static class StandIns
    {
        public const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

        public static string Stubs
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                {
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                }
                return Path.Combine(dir, "stubs");
            }
        }

        public static void RemoveRunValue(string name)
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                run.DeleteValue(name, false);
            }
        }

        public static string Sir
        {
            get { return Path.Combine(Stubs, "bin", "Sir"); }
        }

        /// <summary>
        /// A card reader reporting version on port; with a null version, a port with no reader;
        /// with "--noise", line noise.
        /// </summary>
        public static Process StartReader(string port, string version)
        {
            string args = Path.Combine(Stubs, "reader.py") + " " + port + (version == null ? "" : " \"" + version + "\"");
            Process reader = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false });
            for (int i = 0; i < 100 && !File.Exists(port); i++)
            {
                Thread.Sleep(50);
            }
            return reader;
        }

        /// <summary>
        /// Ends a stand-in with SIGTERM, so the reader removes its port link.
        /// </summary>
        public static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                Process.Start("kill", process.Id.ToString()).WaitForExit();
                process.WaitForExit(5000);
            }
        }

        /// <summary>
        /// Pumps the form's messages until done holds or seconds have passed.
        /// </summary>
        public static void PumpUntil(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
