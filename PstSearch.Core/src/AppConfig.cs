/*
 * Reads and writes the user settings file as key=value lines, with list settings stored as
 * repeated keys. Load parses line by line: it ignores unknown keys and keeps the defaults for
 * missing or unparseable values. Save rewrites the whole file. Mutate does load, change and save
 * under one process-wide lock so two in-process edits cannot overwrite each other. UpgradeFile
 * rewrites the file when a scalar key is missing or the stored version differs from the running
 * one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PstSearch.Core
{
    /// <summary>
    /// Ustawienia w DataDir/settings.ini: linie key=value, listy jako powtarzane klucze.
    /// </summary>
    public sealed class AppConfig
    {
        private static readonly object Sync = new object();

        /// <summary>
        /// Load resets this to "" once a file exists, so a file with no version line reads as ""
        /// and UpgradeFile treats it as a migration.
        /// </summary>
        public string Version = AppInfo.Version;
        public string DbPath = Path.Combine(AppPaths.DataDir, "index.db");
        public string Lang = "";
        public int PstToleranceKB = 512;
        public int ArchToleranceKB = 10240;
        public int MaxAttachmentMB = 20;
        /// <summary>
        /// Sources are stored as written (not passed through Norm); Load drops a duplicate only on
        /// an exact, case-sensitive match.
        /// </summary>
        public List<string> Sources = new List<string>();
        /// <summary>
        /// These three sets hold paths already passed through Norm and compare without case.
        /// Because IsOff and IsArch normalize their argument too, "c:\a\..\b.pst" matches a stored
        /// "C:\b.pst".
        /// </summary>
        public HashSet<string> Off = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Arch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> NoArch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static string FilePath { get { return Path.Combine(AppPaths.DataDir, "settings.ini"); } }

        /// <summary>
        /// The scalar keys UpgradeFile requires. List keys are left out, so a file with no source
        /// lines is not treated as incomplete.
        /// </summary>
        static readonly string[] Fields = { "version", "db", "lang", "pst_tolerance_kb", "arch_tolerance_kb", "max_attachment_mb" };

        /// <summary>Pelna sciezka bez spacji na brzegach; porownania bez wielkosci liter.</summary>
        public static string Norm(string path)
        {
            // null or blank input gives "". A relative path is resolved against the process's
            // current directory, and a path GetFullPath rejects is returned trimmed instead of
            // throwing.
            string p = (path ?? "").Trim();
            if (p.Length == 0) return "";
            try { return Path.GetFullPath(p); } catch { return p; }
        }

        public bool IsOff(string path) { return Off.Contains(Norm(path)); }
        public bool IsArch(string path) { return Arch.Contains(Norm(path)); }

        public static AppConfig Load()
        {
            HashSet<string> seen;
            return Load(out seen);
        }

        private static AppConfig Load(out HashSet<string> seen)
        {
            var c = new AppConfig();
            seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // With no file, the defaults are returned and nothing is created on disk;
                // UpgradeFile is what writes the first file.
                if (!File.Exists(FilePath)) return c;
                c.Version = "";
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    // Skips lines with no '=' and lines that start with '=' (an empty key). Only
                    // the first '=' splits, so a value may itself contain '='.
                    if (i <= 0) continue;
                    string k = line.Substring(0, i).Trim().ToLowerInvariant(), v = line.Substring(i + 1).Trim();
                    // Every key with a non-empty name is recorded, even an unknown one or one
                    // whose value failed to parse. UpgradeFile only checks that a key is present.
                    seen.Add(k);
                    int n;
                    switch (k)
                    {
                        case "version": c.Version = v; break;
                        // An empty db value keeps the default path under DataDir; lang, by
                        // contrast, may be set to "".
                        case "db": if (v.Length > 0) c.DbPath = v; break;
                        case "lang": c.Lang = v; break;
                        case "pst_tolerance_kb": if (int.TryParse(v, out n)) c.PstToleranceKB = n; break;
                        case "arch_tolerance_kb": if (int.TryParse(v, out n)) c.ArchToleranceKB = n; break;
                        case "max_attachment_mb": if (int.TryParse(v, out n)) c.MaxAttachmentMB = n; break;
                        case "source": if (v.Length > 0 && !c.Sources.Contains(v)) c.Sources.Add(v); break;
                        case "off": if (v.Length > 0) c.Off.Add(Norm(v)); break;
                        case "arch": if (v.Length > 0) c.Arch.Add(Norm(v)); break;
                        case "noarch": if (v.Length > 0) c.NoArch.Add(Norm(v)); break;
                    }
                }
            }
            catch (Exception ex) { Log.Write("Ustawienia: odczyt - " + ex.Message); }
            // A read error is logged and the config built so far is returned, so callers always
            // get an object.
            return c;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine("version=" + Version);
            sb.AppendLine("db=" + DbPath);
            sb.AppendLine("lang=" + Lang);
            sb.AppendLine("pst_tolerance_kb=" + PstToleranceKB);
            sb.AppendLine("arch_tolerance_kb=" + ArchToleranceKB);
            sb.AppendLine("max_attachment_mb=" + MaxAttachmentMB);
            foreach (string s in Sources) sb.AppendLine("source=" + s);
            foreach (string s in Off) sb.AppendLine("off=" + s);
            foreach (string s in Arch) sb.AppendLine("arch=" + s);
            foreach (string s in NoArch) sb.AppendLine("noarch=" + s);
            // UTF-8 without a BOM. Mutate and UpgradeFile call Save while already holding Sync; C#
            // locks are re-entrant, so this does not deadlock.
            lock (Sync) File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Wczytaj, zmien i zapisz pod jednym zamkiem.</summary>
        public static void Mutate(Action<AppConfig> change)
        {
            // The lock is a static object, so it orders callers in this process only, not other
            // processes using the same file.
            lock (Sync)
            {
                var c = Load();
                change(c);
                c.Save();
            }
        }

        /// <summary>Dopisuje brakujace pola i biezaca wersje do settings.ini.</summary>
        public static void UpgradeFile()
        {
            try
            {
                lock (Sync)
                {
                    HashSet<string> seen;
                    var c = Load(out seen);
                    bool missing = false;
                    foreach (string f in Fields) if (!seen.Contains(f)) missing = true;
                    // Example: if the file has every scalar key and version equals
                    // AppInfo.Version, nothing is written. An older version logs a migration line
                    // and rewrites the file. With no file at all, seen is empty, so a full default
                    // file is created.
                    if (!missing && c.Version == AppInfo.Version) return;
                    if (c.Version != AppInfo.Version) Log.Write("Ustawienia: migracja z wersji '" + c.Version + "' do " + AppInfo.Version);
                    c.Version = AppInfo.Version;
                    c.Save();
                }
            }
            catch (Exception ex) { Log.Write("Ustawienia: aktualizacja pliku - " + ex.Message); }
        }
    }
}
