/*
 * Collects timestamped, source-tagged log lines in one static string; GetNewLogTexts returns
 * everything gathered since its last call and empties the store.
 */
using System;

namespace ReaderUpdater
{
    class Log
    {
        static string LogTexts = "";

        public static void Write(string message)
        {
            Write(null, message);
        }

        /// <summary>
        /// The tag is the last dot-separated part of the object's type name, so
        /// ReaderUpdater.GnetPlusManager gives GnetPlusManager, or General when obj is null. Each
        /// line holds the time, the tag and the message, separated by tabs. Exceptions are
        /// swallowed.
        /// </summary>
        public static void Write(object obj, string message)
        {
            try
            {
                string location = "";

                if (obj != null)
                {
                    string[] strsplit = obj.GetType().ToString().Split(".".ToCharArray());

                    location = strsplit[strsplit.Length - 1];
                }
                else
                {
                    location = "General";
                }

                string str = "";

                str += String.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);

                if (message == null)
                {
                    message = "[NULL]";
                }


                str = str + ":\t" + location;
                str = str + ":\t" + message;

                str += System.Environment.NewLine;

                LogTexts += str;
            }
            catch
            {
            }
        }

        public static string GetNewLogTexts()
        {
            string tlogs = LogTexts;
            LogTexts = "";

            return tlogs;
        }
    }
}
