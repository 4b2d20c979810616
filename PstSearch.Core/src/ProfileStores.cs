/*
 * Keeps the list of the Outlook profile's PST files in a text file, one "flag|path" line each.
 * Write replaces the file and Read parses it back, and both log errors instead of throwing.
 * GuessDefault picks the most recently written existing file when no default is marked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PstSearch.Core
{
    /// <summary>Pliki PST profilu Outlooka (DataDir/stores.txt): "1|sciezka" dla domyslnego, "0|sciezka" dla pozostalych.</summary>
    public static class ProfileStores
    {
        public sealed class Item
        {
            public string Path;
            public bool IsDefault;
        }

        static string FilePath { get { return System.IO.Path.Combine(AppPaths.DataDir, "stores.txt"); } }

        public static void Write(List<Item> items)
        {
            try
            {
                var sb = new StringBuilder();
                // Each item becomes one line, so the format relies on a path holding no line
                // break.
                foreach (var i in items) sb.AppendLine((i.IsDefault ? "1|" : "0|") + i.Path);
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex) { Log.Write("Lista plikow profilu: zapis - " + ex.Message); }
        }

        public static List<Item> Read()
        {
            var list = new List<Item>();
            try
            {
                if (!File.Exists(FilePath)) return list;
                foreach (string l in File.ReadAllLines(FilePath, Encoding.UTF8))
                    if (l.Length > 2 && l[1] == '|') list.Add(new Item { Path = l.Substring(2), IsDefault = l[0] == '1' });
            }
            catch (Exception ex) { Log.Write("Lista plikow profilu: odczyt - " + ex.Message); }
            return list;
        }

        /// <summary>Plik, do ktorego wpada poczta, gdy domyslna skrzynka nie jest PST: ostatnio zapisywany.</summary>
        public static string GuessDefault(IEnumerable<string> paths)
        {
            string best = null;
            DateTime bestT = DateTime.MinValue;
            foreach (string p in paths)
            {
                try
                {
                    var t = File.GetLastWriteTimeUtc(p);
                    // File.Exists is needed because GetLastWriteTimeUtc does not throw for a
                    // missing file. Ties keep the earlier path; the result is normalized, or null
                    // when no path exists.
                    if (File.Exists(p) && (best == null || t > bestT)) { best = p; bestT = t; }
                }
                catch { }
            }
            return best == null ? null : AppConfig.Norm(best);
        }
    }
}
