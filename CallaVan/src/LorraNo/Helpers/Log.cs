/*
 * Writes leveled log lines by appending them to one file in the log directory. Each level method
 * passes through write, which holds one static lock while appending so lines from different
 * threads in this process don't interleave. Any failure, including one thrown by
 * Settings.getLogDir, is swallowed.
 */
using System;
using System.IO;

namespace LorraNo.Helpers
{
    /// <summary>
    /// Appends one timestamped line per call to LorraNo.log in Settings.getLogDir(); never throws.
    /// </summary>
    public class Log
    {
        private static readonly object logLock = new object();

        public static void info(String msg)
        {
            write("INFO", msg);
        }

        public static void warn(String msg)
        {
            write("WARN", msg);
        }

        public static void error(String msg)
        {
            write("ERROR", msg);
        }

        public static void debug(String msg)
        {
            write("DEBUG", msg);
        }

        private static void write(String level, String msg)
        {
            try
            {
                lock (logLock)
                {
                    // The directory string is joined to the file name with no separator, so
                    // getLogDir must return a path that ends with one. Timestamps use local time
                    // to the millisecond.
                    File.AppendAllText(Settings.getLogDir() + "LorraNo.log",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + msg + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
