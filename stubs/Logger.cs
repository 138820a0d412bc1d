// Replacement for the Logger library, which is not in this repository: writes the log to the
// standard output and error streams.
using System;

namespace Logger
{
    public static class Log
    {
        public static void LogMessage(string message, DateTime time)
        {
            Console.Out.WriteLine(time.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
        }

        public static void LogError(string message, string stack_trace)
        {
            Console.Error.WriteLine(message + Environment.NewLine + stack_trace);
        }
    }
}
