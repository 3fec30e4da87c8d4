using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ReaderUpdater
{
    /// <summary>
    /// Closes, counts and restarts the reading application (SIR) around an update.
    /// </summary>
    public class OtherApplication
    {
        /// <summary>
        /// A SIR with a lower file version cannot read all cards after the update.
        /// </summary>
        public const string MinimumSirVersion = "2.0";

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string SirAutoStartName = "SafeToolSir";

        public int RunningCount(string processName)
        {
            return Process.GetProcessesByName(processName).Length;
        }

        /// <summary>
        /// Asks every process with one of the names to close, and kills it when it has not ended
        /// within timeout milliseconds. Returns how many were closed.
        /// </summary>
        public int Close(string processName, string otherProcessName, string anotherProcessName, int timeout)
        {
            int closed = 0;

            foreach (string name in new string[] { processName, otherProcessName, anotherProcessName })
            {
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    try
                    {
                        Log.Write(this, "Closing " + name + " (" + process.Id + ")");
                        process.CloseMainWindow();
                        if (!process.WaitForExit(timeout))
                        {
                            process.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        // The process may have ended meanwhile.
                        Log.Write(this, "Closing " + name + ": " + ex.Message);
                    }
                    closed++;
                }
            }

            return closed;
        }

        public void StartAutoStartedProgram(string name)
        {
            string[] command = GetAutoStartCommand(name);
            if (command == null)
            {
                Log.Write(this, "No autostart entry " + name + ".");
                return;
            }

            try
            {
                Log.Write(this, "Starting " + command[0] + " " + command[1]);
                Process.Start(command[0], command[1]);
            }
            catch (Exception ex)
            {
                Log.Write(this, "Could not start " + command[0] + ": " + ex.Message);
            }
        }

        public bool IsUsingOldVersionOfSir()
        {
            try
            {
                string[] command = GetAutoStartCommand(SirAutoStartName);
                if (command == null || !File.Exists(command[0]))
                {
                    return false;
                }

                string fileVersion = FileVersionInfo.GetVersionInfo(command[0]).FileVersion;
                Log.Write(this, "SIR file version: " + fileVersion);

                return new Version(fileVersion) < new Version(MinimumSirVersion);
            }
            catch (Exception ex)
            {
                Log.Write(this, "Could not read the SIR version: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Splits the current user's Run entry into program and arguments. Example:
        /// "C:\Sir\Sir.exe" /min gives C:\Sir\Sir.exe and /min. Null when there is no entry.
        /// </summary>
        private string[] GetAutoStartCommand(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                string command = key == null ? null : key.GetValue(name) as string;
                if (string.IsNullOrEmpty(command))
                {
                    return null;
                }

                command = command.Trim();
                if (command.StartsWith("\""))
                {
                    int end = command.IndexOf('"', 1);
                    if (end > 0)
                    {
                        return new string[] { command.Substring(1, end - 1), command.Substring(end + 1).Trim() };
                    }
                }

                return new string[] { command, "" };
            }
        }
    }
}
