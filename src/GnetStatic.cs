/*
 * Holds one shared GnetPlusManager, built with card auto-detection turned off.
 */
namespace ReaderUpdater
{
    class GnetStatic
    {
        public static GnetPlusManager GnetManager = new GnetPlusManager(false);
    }
}
