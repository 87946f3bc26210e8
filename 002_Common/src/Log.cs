using System;
using System.IO;

namespace Logger
{
    /// <summary>
    /// Appends time-stamped lines to Insight.log in the program's folder. It is called from catch
    /// blocks, so it never throws.
    /// </summary>
    public static class Log
    {
        const string LOG_FILE_NAME = "Insight.log";
        static readonly object __Lock = new object();

        public static void Write(string Message)
        {
            try
            {
                lock (__Lock)
                {
                    File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LOG_FILE_NAME),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + Message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
