/*
 * Event data for the upgrader's completion event; a null ErrorMessage means success.
 */
using System;

namespace ReaderUpdater.GnetPlus
{
    public class EventGnetPlusUpgrader : EventArgs
    {
        public string ErrorMessage;

        public EventGnetPlusUpgrader(string errormessage)
        {
            this.ErrorMessage = errormessage;
        }
    }
}
