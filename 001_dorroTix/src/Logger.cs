/*
 * Formats each entry as the sender in brackets, a local timestamp, the text and a newline, and
 * hands it to onLoggerWrite subscribers through Helper.Raise, so one failing subscriber does not
 * stop the others.
 */
using System;

namespace dorroTix
{
    public static class Logger
    {
        public delegate void LoggerWrite(string newEntry);
        public static event LoggerWrite onLoggerWrite;

        private static bool ConsoleEnabled = false;

        /// <summary>
        /// Extension method, so any object can call this.WriteLogEntry; sender must not be null
        /// because its type name opens the entry.
        /// </summary>
        public static void WriteLogEntry(this Object sender, string Text)
        {
            string LogEntry = "[" + sender.GetType().Name.ToString() + "] " + System.DateTime.Now.ToString() + " " + Text + Environment.NewLine;

            // On the first entry a no-op handler is subscribed once, so from then on the event
            // always has at least one subscriber.
            if (!ConsoleEnabled)
            {
                onLoggerWrite += NullLogger;    // чтоб небыло ошибок  
                ConsoleEnabled=true;
            }
                
            
            onLoggerWrite.Raise(new object[] { LogEntry });
        }

        public static void WriteLogEntry(string sender, string Text)
        {
            string LogEntry = "[" + sender + "] " + System.DateTime.Now.ToString() + " " + Text + Environment.NewLine;

            if (!ConsoleEnabled)
            {
                onLoggerWrite += NullLogger;    // чтоб небыло ошибок  
                ConsoleEnabled = true;
            }
            onLoggerWrite.Raise(new object[] { LogEntry });
        }

        private static void NullLogger(string s)
        {
            
        }
    }
}
