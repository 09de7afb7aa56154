/*
 * Receives log entries as a level, a format string and the format's arguments.
 */
namespace APIUpdater.Framework.Log
{
    public interface IAPIUpdaterListener
    {
        void Log(LogLevel level, string message, params object[] args);
    }
}
