/*
 * Checks for a newer build and downloads its installer. Check fetches a JSON manifest, falling
 * back to a plain version text, compares the date-build pair with the running version through
 * IsNewer, and records the outcome in a key=value cache file that CachedAvailable and AutoCheckDue
 * read without network access. Download streams the announced installer into the temp folder under
 * a .part name, checks size and SHA-256, and only then renames it, reusing a copy that already
 * verifies. CleanupTemp deletes matching installer files in temp unless their name carries a newer
 * version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace PstSearch.Core
{
    /// <summary>
    /// HasFile needs all four download fields and a positive size; a version-only entry lacks them
    /// and Download refuses it.
    /// </summary>
    public sealed class UpdateInfo
    {
        public string Version;         // "20261102-94"
        public int Date, Build;        // numeric compare: later date, or same day later build
        public string Notes = "";
        public string FileName;        // "PST-Search-pl-setup-v20261102-94.exe"
        public string Sha256;          // 64 hex
        public string FileUrl;         // current download URL
        public long Size;
        public bool HasFile { get { return !string.IsNullOrEmpty(FileUrl) && !string.IsNullOrEmpty(FileName) && !string.IsNullOrEmpty(Sha256) && Size > 0; } }
    }

    /// <summary>Update channel: reads the manifest over HTTPS, downloads the installer to TEMP and verifies
    /// its size and SHA-256 before handing it over.</summary>
    public static class Updater
    {
        public const string ManifestUrl = "https://remoteadmin.pl/files/pst-search/latest.json";
        public const string DownloadUrl = "https://remoteadmin.pl/files/pst-search/latest";
        public const string VersionUrl = "https://remoteadmin.pl/files/pst-search/latest.txt";
        private const string AllowedHostSuffix = "remoteadmin.pl";
        static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Accepts an optional leading v and surrounding spaces, eight date digits and one to six
        /// build digits, e.g. "v12345678-7" gives date 12345678 and build 7.
        /// </summary>
        static readonly Regex VerRx = new Regex(@"^\s*v?(\d{8})-(\d{1,6})\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Only a bare .exe name of letters, digits, dots, underscores and dashes, so no directory
        /// separator reaches Path.Combine.
        /// </summary>
        static readonly Regex FileRx = new Regex(@"^[A-Za-z0-9._\-]+\.exe$", RegexOptions.Compiled);

        public static bool TryParseVersion(string s, out int date, out int build)
        {
            date = 0; build = 0;
            Match m = VerRx.Match(s ?? "");
            return m.Success && int.TryParse(m.Groups[1].Value, out date) && int.TryParse(m.Groups[2].Value, out build);
        }
        public static string LocalVersion { get { return AppInfo.Version.TrimStart('v', 'V'); } }
        /// <summary>
        /// Compares the date first and the build only on the same date; if the running version
        /// itself cannot be parsed, nothing is reported as newer.
        /// </summary>
        public static bool IsNewer(int date, int build)
        {
            int ld, lb;
            if (!TryParseVersion(AppInfo.Version, out ld, out lb)) return false;
            return date > ld || date == ld && build > lb;
        }

        static string CacheFile { get { return Path.Combine(AppPaths.DataDir, "update.txt"); } }
        sealed class Cache { public DateTime Checked; public UpdateInfo Info; }

        /// <summary>
        /// Keys are matched case-insensitively and a repeated key keeps its last value; checked is
        /// Unix seconds turned into local time. A missing or bad checked value or an unparseable
        /// version discards the whole cache, while a cache without a version is valid and means
        /// nothing was pending.
        /// </summary>
        static Cache ReadCache()
        {
            try
            {
                if (!File.Exists(CacheFile)) return null;
                var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string l in File.ReadAllLines(CacheFile, Encoding.UTF8))
                { int i = l.IndexOf('='); if (i > 0) kv[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim(); }
                string ck;
                if (!kv.TryGetValue("checked", out ck)) return null;
                long secs;
                if (!long.TryParse(ck, out secs)) return null;
                var c = new Cache { Checked = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(secs).ToLocalTime() };
                string v;
                if (kv.TryGetValue("version", out v))
                {
                    var u = new UpdateInfo { Version = v };
                    if (!TryParseVersion(v, out u.Date, out u.Build)) return null;
                    string tmp;
                    if (kv.TryGetValue("notes", out tmp)) u.Notes = tmp.Replace("\\n", "\n");
                    if (kv.TryGetValue("filename", out tmp)) u.FileName = tmp;
                    if (kv.TryGetValue("sha256", out tmp)) u.Sha256 = tmp;
                    if (kv.TryGetValue("file_url", out tmp)) u.FileUrl = tmp;
                    if (kv.TryGetValue("size", out tmp)) long.TryParse(tmp, out u.Size);
                    c.Info = u;
                }
                return c;
            }
            catch { return null; }
        }
        /// <summary>
        /// Overwrites the file each time; passing null records only the check time, which
        /// CachedAvailable then reads as nothing available. Write failures are ignored, so
        /// AutoCheckDue later finds the old or missing cache.
        /// </summary>
        static void WriteCache(UpdateInfo info)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("checked=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (info != null)
                {
                    sb.AppendLine("version=" + info.Version);
                    sb.AppendLine("notes=" + (info.Notes ?? "").Replace("\r", "").Replace("\n", "\\n"));
                    sb.AppendLine("filename=" + info.FileName);
                    sb.AppendLine("sha256=" + info.Sha256);
                    sb.AppendLine("file_url=" + info.FileUrl);
                    sb.AppendLine("size=" + info.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                File.WriteAllText(CacheFile, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
        /// <summary>Version from the last check (without touching the network), if newer.</summary>
        public static UpdateInfo CachedAvailable()
        {
            Cache c = ReadCache();
            // IsNewer is tested again because the running version may have reached the cached one
            // since the check, e.g. after that build was installed.
            if (c == null || c.Info == null || !IsNewer(c.Info.Date, c.Info.Build)) return null;
            return c.Info;
        }
        /// <summary>Is the automatic check due, i.e. no check was made within the cache period?</summary>
        public static bool AutoCheckDue()
        {
            Cache c = ReadCache();
            // With a check at 10:00 the next one is due from 10:30; a stored time ahead of the
            // clock also counts as due, so a clock set back cannot postpone checks.
            return c == null || DateTime.Now - c.Checked >= CacheTtl || DateTime.Now < c.Checked; // future date = cache defeat
        }

        /// <summary>
        /// Adds TLS 1.2 to the process-wide protocol flags rather than replacing them, asks
        /// intermediaries not to serve cached copies, and tags requests with the local version.
        /// </summary>
        static HttpClient NewClient(TimeSpan timeout)
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            HttpClient c = new HttpClient(new HttpClientHandler()) { Timeout = timeout };
            c.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            try { c.DefaultRequestHeaders.UserAgent.ParseAdd("PST-Search/" + LocalVersion); } catch { }
            return c;
        }
        /// <summary>
        /// Host must equal the allowed name or end with a dot followed by it; a host that merely
        /// ends with the same letters without the dot is refused, as is any scheme but https.
        /// </summary>
        static bool OurHttps(string url)
        {
            Uri u;
            return Uri.TryCreate(url ?? "", UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps
                && (u.Host == AllowedHostSuffix || u.Host.EndsWith("." + AllowedHostSuffix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Checks the availability of an update. On success updates the cache. HTTP/JSON/hash errors → Failed.</summary>
        public static UpdateResult Check(out UpdateInfo info)
        {
            info = null;
            try
            {
                using (HttpClient http = NewClient(TimeSpan.FromSeconds(10)))
                {
                    string json = null;
                    // Manifest errors are only logged; a null or unparsed manifest falls through
                    // to the plain version file.
                    try { json = http.GetStringAsync(ManifestUrl).GetAwaiter().GetResult(); }
                    catch (Exception ex) { Log.Write("Aktualizacje: manifest: " + ex.Message); }
                    UpdateInfo ui = json != null ? ParseManifest(json) : null;
                    if (ui == null)
                    {
                        try
                        {
                            string txt = http.GetStringAsync(VersionUrl).GetAwaiter().GetResult();
                            UpdateInfo bare = new UpdateInfo();
                            if (!TryParseVersion(txt, out bare.Date, out bare.Build)) return UpdateResult.Failed;
                            bare.Version = bare.Date.ToString("D8") + "-" + bare.Build;
                            ui = bare;
                        }
                        catch (Exception ex) { Log.Write("Aktualizacje: latest.txt: " + ex.Message); return UpdateResult.Failed; }
                    }
                    info = ui;
                }
                bool newer = IsNewer(info.Date, info.Build);
                // Only a newer release is cached; when up to date the cache records just the time
                // of the check.
                WriteCache(newer ? info : null);
                return newer ? UpdateResult.Available : UpdateResult.UpToDate;
            }
            catch (Exception ex) { Log.Write("Aktualizacje: " + ex.Message); return UpdateResult.Failed; }
        }

        /// <summary>Parses latest.json. Rejects a filename with a path and URLs outside remoteadmin.pl over HTTPS.
        /// Without a verified file_url+size+sha256 triple the manifest is read as version-only.</summary>
        static UpdateInfo ParseManifest(string json)
        {
            try
            {
                var ser = new JavaScriptSerializer();
                Dictionary<string, object> d = ser.DeserializeObject(json) as Dictionary<string, object>;
                if (d == null) return null;
                UpdateInfo info = new UpdateInfo();
                object o;
                // version is required; version_date and version_build, when present, replace the
                // parsed parts, and Version is rebuilt from the result so the three agree.
                if (!d.TryGetValue("version", out o) || !TryParseVersion(Convert.ToString(o), out info.Date, out info.Build)) return null;
                if (d.TryGetValue("version_date", out o) && o != null) info.Date = Convert.ToInt32(o, System.Globalization.CultureInfo.InvariantCulture);
                if (d.TryGetValue("version_build", out o) && o != null) info.Build = Convert.ToInt32(o, System.Globalization.CultureInfo.InvariantCulture);
                info.Version = info.Date.ToString("D8") + "-" + info.Build;
                if (d.TryGetValue("notes", out o) && o != null) info.Notes = Convert.ToString(o);
                string fn = d.TryGetValue("filename", out o) ? Convert.ToString(o) : null;
                string sha = d.TryGetValue("sha256", out o) ? Convert.ToString(o) : null;
                string url = d.TryGetValue("file_url", out o) ? Convert.ToString(o) : null;
                // A null size reads as 0 and fails the check below, while a non-numeric one throws
                // and the catch rejects the whole manifest.
                long size = d.TryGetValue("size", out o) && o != null ? Convert.ToInt64(o, System.Globalization.CultureInfo.InvariantCulture) : 0;
                // The four download fields are taken together or not at all; if any check fails
                // the entry is still returned, as version-only.
                if (fn != null && FileRx.IsMatch(fn) && sha != null && Regex.IsMatch(sha, "^[0-9a-fA-F]{64}$")
                    && OurHttps(url) && size > 0)
                { info.FileName = fn; info.Sha256 = sha.ToLowerInvariant(); info.FileUrl = url; info.Size = size; }
                return info;
            }
            catch (Exception ex) { Log.Write("Aktualizacje: JSON: " + ex.Message); return null; }
        }

        /// <summary>Downloads the installer to TEMP (.part → verify SHA-256 → rename). Returns the path or null (error written to log, .part removed).</summary>
        public static string Download(UpdateInfo info, Action<long, long> progress, CancellationToken ct, out string error, out bool corrupt)
        {
            error = null; corrupt = false;
            try
            {
                if (info == null || !info.HasFile) { error = "brak danych pliku"; return null; }
                string final = Path.Combine(Path.GetTempPath(), info.FileName);
                // A copy that already passes VerifyFile is reused; otherwise any stale final file
                // and .part are removed first, ignoring delete failures.
                if (File.Exists(final) && VerifyFile(final, info)) return final; // already fetched by a previous attempt
                try { File.Delete(final); } catch { }
                string part = final + ".part";
                try { File.Delete(part); } catch { }
                using (HttpClient http = NewClient(Timeout.InfiniteTimeSpan))
                {
                    using (HttpResponseMessage resp = http.GetAsync(info.FileUrl, HttpCompletionOption.ResponseHeadersRead, ct).GetAwaiter().GetResult())
                    {
                        resp.EnsureSuccessStatusCode(); // SSL errors and non-2xx as exceptions
                        // The request message holds the URI after redirects, so a redirect to
                        // plain http is refused before anything is written.
                        if (resp.RequestMessage != null && resp.RequestMessage.RequestUri != null
                            && resp.RequestMessage.RequestUri.Scheme != Uri.UriSchemeHttps)
                            { error = "polaczenie nie jest szyfrowane"; return null; }
                        using (Stream src = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (FileStream dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buf = new byte[81920];
                            long done = 0; int n;
                            // Cancellation is checked after each read of up to 80 KB, and progress
                            // receives the bytes so far and the announced size.
                            while ((n = src.Read(buf, 0, buf.Length)) > 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                dst.Write(buf, 0, n);
                                done += n;
                                if (progress != null) progress(done, info.Size);
                                // Stops once more than 1 MiB beyond the announced size has
                                // arrived, e.g. for 10,000,000 bytes the limit is 11,048,576;
                                // VerifyFile enforces the exact size afterwards.
                                if (done > info.Size + (1 << 20)) { error = "plik wiekszy niz zapowiedziano"; break; }
                            }
                        }
                    }
                }
                // A size or hash mismatch sets corrupt instead of error, letting callers tell a
                // damaged download from a failed one.
                if (error != null) { try { File.Delete(part); } catch { } return null; }
                if (!VerifyFile(part, info)) { corrupt = true; try { File.Delete(part); } catch { } return null; }
                File.Move(part, final);
                return final;
            }
            catch (OperationCanceledException) { error = "anulowano"; return null; }
            catch (Exception ex) { error = ex.Message; Log.Write("Aktualizacje: pobieranie: " + ex.Message); return null; }
        }

        /// <summary>
        /// Checks the length first so a wrong-sized file is rejected without hashing; the hex
        /// comparison ignores case and any I/O error counts as a failed check.
        /// </summary>
        static bool VerifyFile(string path, UpdateInfo info)
        {
            try
            {
                if (new FileInfo(path).Length != info.Size) return false;
                using (FileStream fs = File.OpenRead(path))
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] h = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(64);
                    foreach (byte b in h) sb.Append(b.ToString("x2"));
                    return string.Equals(sb.ToString(), info.Sha256, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        /// <summary>Leftovers from installers (installed builds and older ones).</summary>
        public static void CleanupTemp()
        {
            try
            {
                // The trailing * also matches .part leftovers; a file whose name carries a version
                // newer than the running one is kept, every other match is deleted, including
                // names without a version, and a file in use is skipped by the per-file catch.
                foreach (string f in Directory.GetFiles(Path.GetTempPath(), "PST-Search-RemoteAdmin-pl-setup-*.exe*"))
                {
                    try
                    {
                        Match m = Regex.Match(Path.GetFileName(f), @"-v(\d{8})-(\d+)\.exe");
                        int d, b;
                        if (m.Success && int.TryParse(m.Groups[1].Value, out d) && int.TryParse(m.Groups[2].Value, out b) && IsNewer(d, b)) continue;
                        File.Delete(f);
                    }
                    catch { }
                }
            }
            catch { }
        }

    }
}
