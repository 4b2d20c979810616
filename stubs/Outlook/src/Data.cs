// Stand-in for Outlook's object model (no Outlook here) - not Outlook itself.
// Plumbing: JSON files, the shared profile, COM-style errors, 1-based collections, PropertyAccessor.
//
// Store file (*.pst) = UTF-8 JSON:
//   {"display_name": "Poczta", "folders": [ {"name": "...", "search_folder": false,
//     "items": [ {"id", "class", "subject", "sender_name", "sender_email", "to", "cc",
//                 "received", "sent", "modified", "body", "html", "headers", "unread",
//                 "categories", "flag", "importance", "attachments": [{"name", "data" (base64)}]} ],
//     "folders": [ ... ] } ]}
// Profile = JSON named by OUTLOOK_STANDIN_PROFILE, else LocalApplicationData/OutlookStandIn/profile.json:
//   {"stores": ["/full/path/Poczta.pst"], "default": "/full/path/Poczta.pst",
//    "categories": [{"name": "Czerwona kategoria", "color": 0}]}
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Microsoft.Office.Interop.Outlook
{
    internal static class Json
    {
        private static JavaScriptSerializer Ser() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 }; }

        public static Dictionary<string, object> Read(string path)
        {
            var d = Ser().DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
            if (d == null) throw new FormatException("not a JSON object: " + path);
            return d;
        }

        // Writes a temp file and renames it over the target, so other processes never read half a file.
        public static void Write(string path, object o)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path)), tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.CreateDirectory(dir);
            File.WriteAllText(tmp, Ser().Serialize(o), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }

        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            if (v is object[]) return string.Join(", ", Array.ConvertAll((object[])v, x => Convert.ToString(x, CultureInfo.InvariantCulture)));
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static bool Bool(Dictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) && v != null && Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }

        public static int Int(Dictionary<string, object> d, string k, int def)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return def; }
        }

        public static List<Dictionary<string, object>> List(Dictionary<string, object> d, string k)
        {
            var res = new List<Dictionary<string, object>>();
            object v;
            if (d != null && d.TryGetValue(k, out v) && v is object[])
                foreach (object x in (object[])v) if (x is Dictionary<string, object>) res.Add((Dictionary<string, object>)x);
            return res;
        }
    }

    internal static class Err
    {
        public static COMException NotFound(string what) { return new COMException(what, unchecked((int)0x8004010F)); } // MAPI_E_NOT_FOUND
        public static COMException Fail(string what) { return new COMException(what, unchecked((int)0x80004005)); }  // E_FAIL
        public static COMException BadIndex() { return new COMException("Array index out of bounds.", unchecked((int)0x8002000B)); }
    }

    // The mounted stores and the categories, shared by every process through one JSON file.
    internal sealed class Profile
    {
        public Dictionary<string, object> D = new Dictionary<string, object>();

        public static string FileName
        {
            get
            {
                string p = Environment.GetEnvironmentVariable("OUTLOOK_STANDIN_PROFILE");
                if (!string.IsNullOrEmpty(p)) return p;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutlookStandIn", "profile.json");
            }
        }

        public static Profile Load()
        {
            var p = new Profile();
            for (int i = 0; File.Exists(FileName); i++)
                try { p.D = Json.Read(FileName); break; }
                catch { if (i >= 5) break; System.Threading.Thread.Sleep(20); }
            return p;
        }

        public void Save() { Json.Write(FileName, D); }

        public List<string> Stores
        {
            get { object v; return new List<string>(D.TryGetValue("stores", out v) && v is object[] ? Array.ConvertAll((object[])v, x => x as string ?? "") : new string[0]); }
            set { D["stores"] = value.ToArray(); }
        }

        public string Default
        {
            get { return Json.Str(D, "default"); }
            set { if (value == null) D.Remove("default"); else D["default"] = value; }
        }

        public static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        // 40 upper-case hex characters: SHA-1 of the store file's full path, upper-cased.
        public static string KeyOf(string path)
        {
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant()))).Replace("-", "");
        }
    }

    // Outlook-style collection: 1-based indexer, Count, foreach.
    public abstract class OlCollection<T> : IEnumerable<T>
    {
        internal readonly List<T> L;
        internal OlCollection(IEnumerable<T> items) { L = new List<T>(items); }

        public int Count { get { return L.Count; } }

        public T this[int Index]
        {
            get
            {
                if (Index < 1 || Index > L.Count) throw Err.BadIndex();
                return L[Index - 1];
            }
        }

        public IEnumerator<T> GetEnumerator() { return L.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return L.GetEnumerator(); }
    }

    // Reads the MAPI properties the callers ask for; any other (or an absent value) throws, as MAPI does.
    public class PropertyAccessor
    {
        private readonly Func<string, object> _get;
        internal PropertyAccessor(Func<string, object> get) { _get = get; }

        public object GetProperty(string SchemaName)
        {
            string tag = (SchemaName ?? "").Trim();
            tag = tag.Substring(tag.LastIndexOf('/') + 1).ToUpperInvariant();
            if (tag.StartsWith("0X")) tag = tag.Substring(2);
            object v = _get(tag);
            if (v == null || (v is string && ((string)v).Length == 0))
                throw Err.NotFound("The property \"" + SchemaName + "\" is unknown or cannot be found.");
            return v;
        }

        internal static object Smtp(string tag, string address)
        {
            return (tag == "39FE001E" || tag == "39FE001F") && address != null && address.IndexOf('@') > 0 ? address : null;
        }
    }
}
