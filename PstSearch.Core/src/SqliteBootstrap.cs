/*
 * Makes sure the native SQLite engine for the current process architecture sits next to the
 * System.Data.SQLite assembly. Ensure picks the library file name from the OS and the subfolder
 * from the architecture. It copies from the bin folder only when the target is missing or differs
 * byte for byte, and it turns every failure into a log line.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PstSearch.Core
{
    /// <summary>
    /// Raz na proces: kopiuje silnik e_sqlite3 zbudowany dla biezacego procesu (BinDir/x64, arm64, x86)
    /// obok System.Data.SQLite.dll, gdy tej kopii brak albo jest inna. Nigdy nie rzuca.
    /// </summary>
    public static class SqliteBootstrap
    {
        private static readonly object Sync = new object();
        private static bool _done;

        public static void Ensure()
        {
            lock (Sync)
            {
                if (_done) return;
                // Set before the work starts, so a failed attempt is never retried by later calls
                // in the same process.
                _done = true;
                try
                {
                    bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
                    string file = unix ? "libe_sqlite3.so" : "e_sqlite3.dll";
                    var arch = RuntimeInformation.ProcessArchitecture;
                    // Any architecture other than Arm64 or X86 falls back to the x64 folder.
                    string sub = arch == Architecture.Arm64 ? "arm64" : (arch == Architecture.X86 ? "x86" : "x64");
                    string src = Path.Combine(Path.Combine(AppPaths.BinDir, sub), file);
                    string dstDir = Path.GetDirectoryName(typeof(System.Data.SQLite.SQLiteConnection).Assembly.Location);
                    string dst = Path.Combine(dstDir, file);
                    if (!File.Exists(src)) { Log.Write("SQLite: brak silnika " + src); return; }
                    // Skips the copy when identical content is already in place.
                    if (File.Exists(dst) && SameFile(src, dst)) return;
                    File.Copy(src, dst, true);
                    Log.Write("SQLite: skopiowano silnik " + sub + "/" + file + " do " + dstDir);
                }
                catch (Exception ex) { Log.Write("SQLite: przygotowanie silnika - " + ex.Message); }
            }
        }

        private static bool SameFile(string a, string b)
        {
            var fa = new FileInfo(a); var fb = new FileInfo(b);
            // Compares lengths first, so files of different sizes return without reading either
            // one. Equal lengths also let the byte loop index both arrays.
            if (fa.Length != fb.Length) return false;
            byte[] x = File.ReadAllBytes(a), y = File.ReadAllBytes(b);
            for (int i = 0; i < x.Length; i++) if (x[i] != y[i]) return false;
            return true;
        }
    }
}
