/*
 * Keeps every formatted message in memory, whatever its level, so it can be read back as a
 * sequence or as one CRLF-joined string.
 */
using System;
using System.Collections.Generic;
using APIUpdater.Framework.Log;

namespace AssemblyUpdater.Core
{
    public class ReplayListener : IAPIUpdaterListener
    {
        private IList<string> log = new List<string>();
        private IList<string> console = new List<string>();

        public IEnumerable<string> Log { get { return log;  } }
        public IEnumerable<string> Console { get { return console;  } }

        void IAPIUpdaterListener.Log(LogLevel level, string message, params object[] args)
        {
            // string.Format throws FormatException when the message refers to more placeholders
            // than there are arguments.
            log.Add(string.Format(message, args));
        }

        public override string ToString()
        {
            return string.Join("\r\n", Log);
        }
    }
}
