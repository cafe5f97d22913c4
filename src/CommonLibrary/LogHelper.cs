using System;
using System.Diagnostics;
using System.IO;

namespace TELVEVIO.CFPlus.CommonLibrary
{
    public static class LogHelper
    {
        private static readonly object FileLock = new object();

        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ControlFLASH Plus", "Logs", "CFPlus.log");

        /// <summary>
        /// Writes the line to Trace always, and appends it to the log file only while the
        /// registry log switch is on. replayEnabled (show the message again to the user) and
        /// needZip (put the message into a zipped diagnostics log) are accepted for the callers
        /// but have no effect here: such lines are written like any other.
        /// </summary>
        public static void OutputLog(string message, LogEventLevel level = LogEventLevel.Information,
            Exception exception = null, bool replayEnabled = false, bool needZip = false)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
            if (exception != null)
            {
                line += Environment.NewLine + exception;
            }

            Trace.WriteLine(line);
            if (!RegistryHelper.IsLogEnabled())
            {
                return;
            }

            // A log file that cannot be written never breaks the caller.
            try
            {
                lock (FileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Cannot write log file: " + e.Message);
            }
        }
    }
}
