/*
 * Passes the indexer's progress to the search window through status.txt in DataDir. Write rewrites
 * the whole file on each update; Read parses it back into a RunStatusInfo. Both swallow errors, so
 * a missing, locked or half-written file never breaks either side.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PstSearch.Core
{
    public sealed class RunStatusInfo
    {
        public int Pid, FilesTotal, FilesDone, Scanned, Added, Skipped, Errors, Removed, UnchangedFiles;
        public DateTime Started;
        public string State = "", Current = "", Folder = "", Last = "";
    }

    /// <summary>Postep indeksera w DataDir/status.txt (key=value), czytany przez okno wyszukiwania.</summary>
    public static class RunStatus
    {
        static string FilePath { get { return Path.Combine(AppPaths.DataDir, "status.txt"); } }

        /// <summary>
        /// Replaces CR and LF with spaces so a value such as an error text cannot start a new
        /// key=value line.
        /// </summary>
        static string One(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " "); }

        public static void Write(RunStatusInfo i)
        {
            try
            {
                // Invariant culture keeps numbers and the date readable whatever the locale of the
                // reading process.
                var inv = CultureInfo.InvariantCulture;
                var sb = new StringBuilder();
                sb.AppendLine("pid=" + i.Pid.ToString(inv));
                // The round-trip "o" format keeps the DateTime kind, which Read restores with
                // DateTimeStyles.RoundtripKind.
                sb.AppendLine("started=" + i.Started.ToString("o", inv));
                sb.AppendLine("state=" + One(i.State));
                sb.AppendLine("files_total=" + i.FilesTotal.ToString(inv));
                sb.AppendLine("files_done=" + i.FilesDone.ToString(inv));
                sb.AppendLine("current=" + One(i.Current));
                sb.AppendLine("folder=" + One(i.Folder));
                sb.AppendLine("scanned=" + i.Scanned.ToString(inv));
                sb.AppendLine("added=" + i.Added.ToString(inv));
                sb.AppendLine("skipped=" + i.Skipped.ToString(inv));
                sb.AppendLine("errors=" + i.Errors.ToString(inv));
                sb.AppendLine("removed=" + i.Removed.ToString(inv));
                sb.AppendLine("unchanged_files=" + i.UnchangedFiles.ToString(inv));
                sb.AppendLine("last=" + One(i.Last));
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>Ostatni zapisany stan albo null.</summary>
        public static RunStatusInfo Read()
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Sharing ReadWrite and Delete lets the indexer replace the file while it is being
                // read. A read caught mid-write may see missing lines, which parse as 0 or "".
                using (var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    string l;
                    // Splits at the first '='; a repeated key keeps its last value, and lines with
                    // no key are skipped.
                    while ((l = sr.ReadLine()) != null) { int i = l.IndexOf('='); if (i > 0) kv[l.Substring(0, i)] = l.Substring(i + 1); }
                }
                // A missing or non-numeric value becomes 0.
                Func<string, int> n = k => { string v; int r; return kv.TryGetValue(k, out v) && int.TryParse(v, out r) ? r : 0; };
                Func<string, string> s = k => { string v; return kv.TryGetValue(k, out v) ? v : ""; };
                DateTime st;
                // On a parse failure, TryParse leaves st as DateTime.MinValue and the other fields
                // are still returned.
                DateTime.TryParse(s("started"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out st);
                return new RunStatusInfo
                {
                    Pid = n("pid"), Started = st, State = s("state"), FilesTotal = n("files_total"), FilesDone = n("files_done"),
                    Current = s("current"), Folder = s("folder"), Scanned = n("scanned"), Added = n("added"), Skipped = n("skipped"),
                    Errors = n("errors"), Removed = n("removed"), UnchangedFiles = n("unchanged_files"), Last = s("last")
                };
            }
            catch { return null; }
        }
    }
}
