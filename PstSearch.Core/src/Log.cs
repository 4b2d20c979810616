/*
 * Appends one line to log.txt in DataDir, stamped with local time; a static lock orders writers in
 * this process and every error is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace PstSearch.Core
{
    /// <summary>Dziennik: datowana linia dopisywana do DataDir/log.txt; nigdy nie rzuca.</summary>
    public static class Log
    {
        private static readonly object Sync = new object();

        public static void Write(string line)
        {
            try
            {
                // The file is opened, appended and closed on each call, so nothing is held open
                // between writes.
                lock (Sync)
                    File.AppendAllText(Path.Combine(AppPaths.DataDir, "log.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
