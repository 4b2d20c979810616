/*
 * Persists the license token and the license state JSON at the paths given by LicenseOptions.
 * Reads go through ReadText, which retries on IOException and returns null when the file is
 * missing or unreadable, so callers get null or a default object instead of an exception. Writes
 * go through WriteAtomic, which holds one shared lock, writes a temp file and swaps it over the
 * target. Dates are stored as UTC ISO strings by Iso and read back by ParseIso, and the keys
 * written by WriteState are the same ones ReadState looks for.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace PstSearch.Core.Licensing
{
    // === LicenseStore ===
    // Odczyt i zapis plikow stanu licencji:
    // - odczyt tolerancyjny (puste / uszkodzone => stan "none", nie crash),
    // - odczyt z kilkoma probami (plik bywa chwilowo zajety),
    // - zapis przez plik tymczasowy + do trzech prob podmiany.
    public static class LicenseStore
    {
        /// <summary>
        /// A static lock only orders writer threads in this AppDomain; other processes are kept
        /// apart only by the process id in the temp file name.
        /// </summary>
        private static readonly object Sync = new object();

        /// <summary>
        /// A null date returns null, so WriteState stores a JSON null. A value of Unspecified kind
        /// is treated as local by ToUniversalTime, so 14:30 local at UTC+2 becomes "T12:30:00Z".
        /// Fractions of a second are dropped.
        /// </summary>
        private static string Iso(DateTime? d)
        {
            if (!d.HasValue) return null;
            DateTime v = d.Value;
            v = v.ToUniversalTime();
            return v.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Anything that is not a non-empty string gives null. AssumeUniversal reads text with no
        /// zone as UTC, and AdjustToUniversal converts text with an offset to UTC, so the result is
        /// always stamped Utc.
        /// </summary>
        private static DateTime? ParseIso(object o)
        {
            string s = o as string;
            DateTime d;
            if (!string.IsNullOrEmpty(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
            {
                return DateTime.SpecifyKind(d, DateTimeKind.Utc);
            }
            return null;
        }

        /// <summary>
        /// Makes up to three attempts and sleeps 200 ms only after the first two IOExceptions, so
        /// the worst case waits about 400 ms and then returns null. A missing file, an access error
        /// or any other exception returns null at once without a retry. The share flags let the
        /// file be read while another handle writes, replaces or deletes it.
        /// </summary>
        private static string ReadText(string path)
        {
            for (int a = 0; a < 3; a++)
            {
                try
                {
                    if (!File.Exists(path)) return null;
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        return sr.ReadToEnd();
                    }
                }
                catch (IOException) { if (a < 2) System.Threading.Thread.Sleep(200); }
                catch (UnauthorizedAccessException) { return null; }
                catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// Returns true only after the temp file has replaced or been moved onto the target. If all
        /// three swap attempts hit IOException, or any other exception is thrown, it falls through
        /// to the cleanup, deletes the temp file and returns false. Only the outer exception is
        /// logged.
        /// </summary>
        private static bool WriteAtomic(string target, string content)
        {
            // zapisy serializowane przez wspolny zamek
            lock (Sync)
            {
                // The process id keeps two processes writing the same target from sharing one temp
                // file.
                string tmp = target + "." + System.Diagnostics.Process.GetCurrentProcess().Id + ".tmp";
                try
                {
                    // Creates the folder when it does not exist yet; if the folder already exists
                    // this does nothing.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // UTF8Encoding(false) writes no byte-order mark.
                    File.WriteAllText(tmp, content, new UTF8Encoding(false));

                    for (int a = 0; a < 3; a++)
                    {
                        try
                        {
                            // The null backup argument means no copy of the old target is kept.
                            if (File.Exists(target)) File.Replace(tmp, target, null);
                            else File.Move(tmp, target);
                            return true;
                        }
                        catch (IOException) { if (a < 2) System.Threading.Thread.Sleep(200); }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("Licencja: zapis pliku nie powiodl sie (" + ex.GetType().Name + ").");
                }
                // Errors during cleanup are swallowed so the method can still return false.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        // === Token ===
        public static string ReadToken()
        {
            // A missing or unreadable file gives null; otherwise surrounding whitespace and
            // newlines are trimmed.
            string t = ReadText(LicenseOptions.TokenFile);
            return t == null ? null : t.Trim();
        }

        /// <summary>
        /// A null token is written as an empty file. ReadToken then returns "", which
        /// ParseAndVerify reports as Missing.
        /// </summary>
        public static bool WriteToken(string token) { return WriteAtomic(LicenseOptions.TokenFile, token ?? ""); }

        public static void DeleteToken()
        {
            // A failed delete is ignored silently.
            try { if (File.Exists(LicenseOptions.TokenFile)) File.Delete(LicenseOptions.TokenFile); } catch { }
        }

        // === Stan (license.state.json) ===
        public static LicenseStateData ReadState()
        {
            // Starts from a fresh LicenseStateData and returns it unchanged when the file is
            // missing, blank or not a JSON object. If a conversion throws partway through, the
            // error is logged and the object is returned with only the fields read so far.
            LicenseStateData s = new LicenseStateData();
            try
            {
                string text = ReadText(LicenseOptions.StateFile);
                if (string.IsNullOrWhiteSpace(text)) return s;
                var ser = new JavaScriptSerializer();
                var root = ser.DeserializeObject(text) as System.Collections.Generic.Dictionary<string, object>;
                if (root == null) return s;

                object o;
                if (root.TryGetValue("kind", out o)) s.Kind = Convert.ToString(o) ?? string.Empty;
                // A missing or empty kind is set to "none", the same default that WriteState
                // writes.
                if (string.IsNullOrEmpty(s.Kind)) s.Kind = "none";
                // When trial_used is absent or not a JSON boolean, it is taken to be true only if
                // kind is "trial".
                if (root.TryGetValue("trial_used", out o) && o is bool) s.TrialUsed = (bool)o;
                else s.TrialUsed = (s.Kind == "trial");
                if (root.TryGetValue("block_reason", out o)) s.BlockReason = Convert.ToString(o) ?? string.Empty;
                if (root.TryGetValue("high_water", out o)) s.HighWater = ParseIso(o);
                if (root.TryGetValue("last_ok_check", out o)) s.LastOkCheck = ParseIso(o);
                if (root.TryGetValue("last_try", out o)) s.LastTry = ParseIso(o);
                if (root.TryGetValue("next_check_at", out o)) s.NextCheckAt = ParseIso(o);
                if (root.TryGetValue("expires_at", out o)) s.ExpiresAt = ParseIso(o);
                // A number in either integer or decimal form converts here. A non-numeric string
                // throws, and the catch below returns a partly filled state.
                if (root.TryGetValue("server_offset", out o) && o != null) s.ServerOffsetSec = Convert.ToDouble(o, CultureInfo.InvariantCulture);
                if (root.TryGetValue("smbios", out o)) s.SmbiosCache = Convert.ToString(o) ?? string.Empty;
                // Values outside the int range throw OverflowException and end the read early.
                if (root.TryGetValue("seats", out o) && o != null) s.Seats = Convert.ToInt32(o, CultureInfo.InvariantCulture);
                if (root.TryGetValue("seats_used", out o) && o != null) s.SeatsUsed = Convert.ToInt32(o, CultureInfo.InvariantCulture);
                if (root.TryGetValue("type", out o)) s.Type = Convert.ToString(o) ?? string.Empty;
                if (root.TryGetValue("endpoint_last", out o)) s.LastEndpoint = Convert.ToString(o) ?? string.Empty;
            }
            catch (Exception ex) { Log.Write("Licencja: odczyt stanu - " + ex.GetType().Name); }
            return s;
        }

        /// <summary>
        /// Writes every key on each call: null strings become "", null dates become JSON null, and
        /// the offset is rounded to one decimal place, so 12.34 is stored as 12.3. A null argument
        /// throws inside the try, which logs it and returns false. Otherwise the result is the
        /// return value of WriteAtomic.
        /// </summary>
        public static bool WriteState(LicenseStateData s)
        {
            try
            {
                var root = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "kind", string.IsNullOrEmpty(s.Kind) ? "none" : s.Kind },
                    { "trial_used", s.TrialUsed },
                    { "block_reason", s.BlockReason ?? string.Empty },
                    { "high_water", Iso(s.HighWater) },
                    { "last_ok_check", Iso(s.LastOkCheck) },
                    { "last_try", Iso(s.LastTry) },
                    { "next_check_at", Iso(s.NextCheckAt) },
                    { "expires_at", Iso(s.ExpiresAt) },
                    { "server_offset", Math.Round(s.ServerOffsetSec, 1) },
                    { "smbios", s.SmbiosCache ?? string.Empty },
                    { "seats", s.Seats },
                    { "seats_used", s.SeatsUsed },
                    { "type", s.Type ?? string.Empty },
                    { "endpoint_last", s.LastEndpoint ?? string.Empty }
                };
                var ser = new JavaScriptSerializer();
                return WriteAtomic(LicenseOptions.StateFile, ser.Serialize(root));
            }
            catch (Exception ex)
            {
                Log.Write("Licencja: zapis stanu - " + ex.GetType().Name);
                return false;
            }
        }
    }
}
