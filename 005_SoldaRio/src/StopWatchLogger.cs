/*
 * Defines a logger whose constructor, start and log calls have no effect.
 */
namespace SoldaRio
{
    public class StopWatchLogger
    {
        public StopWatchLogger() { }

        public void start() { }

        public void log(string clientInfo, object caller) { }
    }
}
