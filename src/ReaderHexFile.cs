/*
 * Loads the embedded hex resource and reads three header values, the text after "PGM = ", "VER = "
 * and "BUD = ". It then splits the text following the "[CODE]" line into Lines and hands them out
 * one per GetNextRow call, with CurrentLine counted against MaxLines. The constructor calls Reset;
 * calling it again restarts at the first row.
 */
using System;
using System.Collections.Generic;

namespace ReaderUpdater
{
    class ReaderHexFile
    {
        private int CurrentLine;
        private int MaxLines;

        public string[] Lines;
        public string Pgm { get; set; }
        public string Ver { get; set; }
        public string Bud { get; set; }

        public ReaderHexFile()
        {
            Reset();
        }

        public void Reset()
        {
            try
            {
                string hexContent = Properties.Resources.HEX_PCR310;
                // Without carriage returns, "\n" is the only separator that Split and
                // GetRestOfLine rely on.
                hexContent = hexContent.Replace("\r", "");
                hexContent = hexContent.Trim();

                // first lets find out, wich reader this hex is intended
                this.Pgm = this.GetRestOfLine(hexContent, "PGM = ");
                this.Ver = this.GetRestOfLine(hexContent, "VER = ");
                this.Bud = this.GetRestOfLine(hexContent, "BUD = ");

                this.CurrentLine = 0;
                this.MaxLines = 0;
                
                // now remove the part before and including "[CODE]" and the complete first line
                int pos = hexContent.IndexOf("[CODE]\n");
                // 7 is the length of "[CODE]\n", so Lines begins with the line after the marker.
                hexContent = hexContent.Remove(0, pos + 7);

                this.Lines = hexContent.Split('\n');

                if (this.Lines != null)
                {
                    // The trimmed resource leaves no empty last entry to be counted here.
                    this.MaxLines = this.Lines.Length;

                    Log.Write("ReaderHexFile.Reset: Read resource file. Line count: " + this.Lines.Length);
                }
                else
                {
                    Log.Write("ReaderHexFile.Reset: Could not read resource file.");
                }
            }
            catch (Exception ex)
            {
                // A zero MaxLines makes GetNextRow return null even if Lines still holds an
                // earlier split.
                this.CurrentLine = 0;
                this.MaxLines = 0;

                Log.Write("ReaderHexFile.Reset: Exception: " + ex.Message);
            }
        }

        public int GetLineCount()
        {
            return this.MaxLines;
        }

        public int GetCurrentLine()
        {
            return this.CurrentLine;
        }

        public string GetNextRow()
        {
            try
            {
                string line = null;

                // Null marks the end of the rows and is also what a failure returns.
                if (this.Lines == null || this.CurrentLine >= this.MaxLines)
                {
                    return null;
                }

                line = this.Lines[this.CurrentLine];

                // Advancing after the read means GetCurrentLine equals the rows handed out: after
                // three calls it returns 3.
                this.CurrentLine++;

                return line;
            }
            catch (Exception ex)
            {
                Log.Write("ReaderHexFile.GetNextRow: Exception: " + ex.Message);

                return null;
            }
        }

        private string GetRestOfLine(string haystack, string needle)
        {
            string retString = "";

            // pos1 is the index just past the needle and pos2 the next newline. A needle at index
            // 10 gives pos1 16; a newline at 20 returns the four characters 16 to 19.
            int pos1 = haystack.IndexOf(needle) + needle.Length;
            int pos2 = haystack.IndexOf("\n", pos1);
            // When no newline follows the value, pos2 is -1 and the empty string is returned.
            if (pos1 > 0 && pos2 > 0)
                retString = haystack.Substring(pos1, pos2 - pos1);

            return retString;
        }
    }
}
