/*
 * Writes log lines through one shared instance. Debug, Info, Warn and Error each tag the message
 * with its level and hand it to Write. Write appends one line made of the local time to the
 * millisecond, the level in brackets and the message.
 */
using System;
using System.IO;
using System.Reflection;

namespace loggers
{
    /// <summary>
    /// Appends timestamped lines to zapyaservice.log in the service's folder.
    /// </summary>
    public class loger
    {
        private static loger m_Instance = new loger();
        /// <summary>
        /// The path comes from the running assembly's own location, not the working directory, so
        /// the log lands beside the binary wherever the process was started from.
        /// </summary>
        private readonly string logPath = Path.Combine(
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "zapyaservice.log");
        /// <summary>
        /// Serialises appends from threads of this process so that two lines cannot mix; it does
        /// nothing across processes.
        /// </summary>
        private readonly object fileLock = new object();

        public static loger Instance
        {
            get
            {
                return m_Instance;
            }
        }

        public void Debug(string msg)
        {
            Write("DEBUG", msg);
        }

        public void Info(string msg)
        {
            Write("INFO", msg);
        }

        public void Warn(string msg)
        {
            Write("WARN", msg);
        }

        public void Error(string msg)
        {
            Write("ERROR", msg);
        }

        /// <summary>
        /// A log that cannot be written never stops the caller.
        /// </summary>
        private void Write(string level, string msg)
        {
            lock (fileLock)
            {
                try
                {
                    // AppendAllText opens, appends and closes the file on each call, so no handle
                    // stays open between lines.
                    File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + msg + Environment.NewLine);
                }
                catch
                {
                }
            }
        }
    }
}
