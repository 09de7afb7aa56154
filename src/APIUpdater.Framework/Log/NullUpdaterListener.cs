/*
 * Discards every log entry, for callers that want no output.
 */
namespace APIUpdater.Framework.Log
{
    public class NullUpdaterListener : IAPIUpdaterListener
    {
        public void Log(LogLevel level, string message, params object[] args)
        {
        }
    }
}
