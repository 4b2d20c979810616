/*
 * Resolves the per-user data folder, creating it on every access (creation errors are ignored),
 * and the folder holding this assembly.
 */
using System;
using System.IO;

namespace PstSearch.Core
{
    public static class AppPaths
    {
        /// <summary>LocalApplicationData/PstSearch, tworzony przy odczycie.</summary>
        public static string DataDir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PstSearch");
                // If creation fails, the path is still returned and the caller's file access will
                // fail there instead.
                try { Directory.CreateDirectory(d); } catch { }
                return d;
            }
        }

        /// <summary>Folder z PstSearch.Core.dll (tam tez indekser i silnik SQLite).</summary>
        public static string BinDir { get { return Path.GetDirectoryName(typeof(AppPaths).Assembly.Location); } }
    }
}
