/*
 * Appends timestamped lines to one log file per day under the application base directory. A lock
 * serialises writers from any thread.
 */
using System;
using System.IO;

namespace CyretixLib
{
    /// <summary>
    /// 运行日志：每条日志带时间戳追加到程序目录下 log\yyyyMMdd.log
    /// </summary>
    public class CyretixLog
    {
        private static readonly CyretixLog m_instance = new CyretixLog();
        private readonly object m_lock = new object();
        public static CyretixLog Instance { get { return m_instance; } }

        public string LogFile
        {
            // The path is rebuilt on every write, so lines written after midnight go to the next
            // day's file.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log", DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        public void WriteLog(string sLog)
        {
            lock (m_lock)
            {
                try
                {
                    string sFile = LogFile;
                    Directory.CreateDirectory(Path.GetDirectoryName(sFile));
                    // Only IOException is dropped, which loses that line without an error. Other
                    // exceptions, such as UnauthorizedAccessException, still reach the caller.
                    File.AppendAllText(sFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sLog + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
