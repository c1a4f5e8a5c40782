/*
 * Writes timestamped log lines to the file chosen by InitLog, or to standard error until InitLog
 * has run. Each level method passes its text to Write, which adds the time, tag, process id and
 * thread id and writes the line under a lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BrilaLix.renviNo.Common
{
    public static class Logger
    {
        private static readonly object sLock = new object();
        private static string sLogFilePath;
        private static string sTag = "";

        /* A null path means <tag>.log in the product's log folder */
        public static void InitLog(string logFilePath, string tag)
        {
            if (logFilePath == null)
            {
                string logDir = RegistryManager.Instance.LogDir;
                // With logFilePath null and tag "Setup", the file is Setup.log in the LogDir
                // registry folder, or in the temp folder when that value is empty.
                logFilePath = Path.Combine(string.IsNullOrEmpty(logDir) ? Path.GetTempPath() : logDir, tag + ".log");
            }
            // For a bare name like "x.log", GetDirectoryName would return an empty string, which
            // CreateDirectory rejects; GetFullPath gives the name a folder first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFilePath)));
            sLogFilePath = logFilePath;
            sTag = tag;
        }

        public static void Info(string fmt, params object[] args)
        {
            Write("INFO", fmt, args);
        }

        public static void Error(string fmt, params object[] args)
        {
            Write("ERROR", fmt, args);
        }

        public static void Debug(string fmt, params object[] args)
        {
            Write("DEBUG", fmt, args);
        }

        private static void Write(string level, string fmt, object[] args)
        {
            // Without args the text is used as it is, so braces in a plain message don't make
            // string.Format throw.
            string msg = args.Length == 0 ? fmt : string.Format(fmt, args);
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}:{3} {4} {5}", DateTime.Now, sTag,
                Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId, level, msg);
            lock (sLock)
            {
                if (sLogFilePath == null)
                    Console.Error.WriteLine(line);
                else
                    File.AppendAllText(sLogFilePath, line + Environment.NewLine);
            }
        }
    }
}
