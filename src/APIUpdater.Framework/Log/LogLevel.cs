/*
 * Levels in rising severity; ConsoleUpdateListener compares them by this order.
 */
namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Debug,
        Info,
        Notice,
        Warning,
        Error
    }
}
