/*
 * Output and locking helpers: LogSystem writes to the Trace listeners, Print writes to the Debug
 * listeners, WriteLine writes to the console, and MutexLock runs code under one private lock
 * object. Debug.WriteLine is conditional on DEBUG, so in other builds the call and the
 * string.Format inside Print are both skipped.
 */
using System;
using System.Diagnostics;

namespace Utilities
{
    public static class LogWriter
    {
        public static void LogSystem(string message)
        {
            Trace.WriteLine(message);
        }
    }

    public static class DebugOutput
    {
        public static void Print(string format, params object[] args)
        {
            Debug.WriteLine(string.Format(format, args));
        }
    }

    public static class SystemOutput
    {
        public static void WriteLine(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }

    /// <summary>
    /// Runs code under one lock, so the callers of one instance never overlap.
    /// </summary>
    public class MutexLock
    {
        private readonly object sync = new object();

        public void ExecuteCodeUsingLock(Action code)
        {
            lock (sync)
            {
                code();
            }
        }
    }
}
