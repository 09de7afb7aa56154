/*
 * Writes log entries at or above a threshold to the console, tagged with a name.
 */
using System;

namespace APIUpdater.Framework.Log
{
    public class ConsoleUpdateListener : IAPIUpdaterListener
    {
        private readonly LogLevel threshold;
        private readonly string name;

        public ConsoleUpdateListener(LogLevel threshold, string name)
        {
            this.threshold = threshold;
            this.name = name;
        }

        public void Log(LogLevel level, string message, params object[] args)
        {
            // Relies on the order of LogLevel: with threshold Warning, Debug, Info and Notice
            // entries are dropped.
            if (level < threshold)
                return;

            // message is a format string for args, so literal braces in it must be doubled; a line
            // reads like "[name] Warning: text".
            Console.WriteLine("[{0}] {1}: {2}", name, level, string.Format(message, args));
        }
    }
}
