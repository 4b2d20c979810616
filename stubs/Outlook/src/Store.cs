// Stand-in for Outlook's object model (no Outlook here) - not Outlook itself.
// Stores and folders read from the store's JSON file; tables over a folder's items.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public class Store
    {
        private static readonly Dictionary<string, Tuple<long, long, Dictionary<string, object>>> Cache =
            new Dictionary<string, Tuple<long, long, Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
        internal readonly Application App;
        private string _key;

        internal Store(Application app, string path) { App = app; FilePath = path; }

        public string FilePath { get; private set; }
        // 40 upper-case hex characters derived from the file's full path.
        public string StoreID { get { return _key ?? (_key = Profile.KeyOf(FilePath)); } }

        public string DisplayName
        {
            get
            {
                try { string n = Json.Str(Data(), "display_name"); if (!string.IsNullOrEmpty(n)) return n; } catch { }
                return Path.GetFileNameWithoutExtension(FilePath);
            }
        }

        public MAPIFolder GetRootFolder() { return new Folder(this, Data(), null, "R"); }

        // The parsed file, cached while its size and write time stay the same. Callers must not change it.
        internal Dictionary<string, object> Data()
        {
            lock (Cache)
            {
                var fi = new FileInfo(FilePath);
                if (!fi.Exists) throw Err.Fail("The file " + FilePath + " cannot be found.");
                Tuple<long, long, Dictionary<string, object>> c;
                if (Cache.TryGetValue(fi.FullName, out c) && c.Item1 == fi.Length && c.Item2 == fi.LastWriteTimeUtc.Ticks) return c.Item3;
                var d = Read();
                Cache[fi.FullName] = Tuple.Create(fi.Length, fi.LastWriteTimeUtc.Ticks, d);
                return d;
            }
        }

        private Dictionary<string, object> Read()
        {
            try { return Json.Read(FilePath); }
            catch (Exception ex) { throw Err.Fail("Cannot open " + FilePath + ": " + ex.Message); }
        }

        // Reads the file afresh, applies the change to the item and writes the whole file back.
        internal void UpdateItem(string localId, Action<Dictionary<string, object>> change)
        {
            lock (Cache)
            {
                var root = Read();
                Folder f; Dictionary<string, object> it;
                if (!Find(new Folder(this, root, null, "R"), localId, out f, out it))
                    throw Err.NotFound("The item has been moved or deleted.");
                change(it);
                Json.Write(FilePath, root);
                Cache.Remove(Path.GetFullPath(FilePath));
            }
        }

        internal object FindItem(string localId)
        {
            Folder f; Dictionary<string, object> it;
            return Find((Folder)GetRootFolder(), localId, out f, out it) ? f.MakeItem(it, localId) : null;
        }

        // Depth-first; an item of a normal folder wins over a copy listed in a search folder.
        private static bool Find(Folder root, string localId, out Folder folder, out Dictionary<string, object> item)
        {
            folder = null; item = null;
            foreach (Folder f in root.All())
            {
                var items = f.Items;
                for (int i = 0; i < items.Count; i++)
                    if (f.ItemId(items[i], i) == localId && (folder == null || folder.IsSearch))
                    {
                        folder = f; item = items[i];
                        if (!f.IsSearch) return true;
                    }
            }
            return folder != null;
        }
    }

    // Outlook's folder interface; Folder is the class behind it.
    public interface MAPIFolder
    {
        string EntryID { get; }
        string StoreID { get; }
        string Name { get; }
        string FolderPath { get; }
        OlItemType DefaultItemType { get; }
        Folders Folders { get; }
        Views Views { get; }
        PropertyAccessor PropertyAccessor { get; }
        Table GetTable(object Filter = null, object TableContents = null);
        void Display();
    }

    public class Folder : MAPIFolder
    {
        internal readonly Store St;
        internal readonly Dictionary<string, object> D;
        private readonly Folder _up;
        private readonly string _local;
        private Views _views;

        internal Folder(Store st, Dictionary<string, object> d, Folder up, string local) { St = st; D = d; _up = up; _local = local; }

        public string EntryID { get { return St.StoreID + _local; } }
        public string StoreID { get { return St.StoreID; } }
        public string Name { get { return _up == null ? St.DisplayName : (Json.Str(D, "name") ?? ""); } }
        // Outlook style: \\Store\Folder\Subfolder.
        public string FolderPath { get { return _up == null ? "\\\\" + Name : _up.FolderPath + "\\" + Name; } }
        /// <summary>
        /// Always a mail item here, whereas Outlook gives the folder's own type, such as contacts
        /// or calendar.
        /// </summary>
        public OlItemType DefaultItemType { get { return OlItemType.olMailItem; } }

        public Folders Folders
        {
            get
            {
                var l = new List<MAPIFolder>();
                var subs = Json.List(D, "folders");
                for (int i = 0; i < subs.Count; i++) l.Add(new Folder(St, subs[i], this, (_up == null ? "F" : _local + ".") + (i + 1)));
                return new Folders(l);
            }
        }

        public Views Views { get { return _views ?? (_views = new Views(new[] { new View("Lista") })); } }

        // Answers PR_FOLDER_TYPE (0x36010003): 2 for a search folder, 1 otherwise.
        public PropertyAccessor PropertyAccessor
        {
            get { return new PropertyAccessor(t => t == "36010003" ? (object)(IsSearch ? 2 : 1) : null); }
        }

        /// <summary>
        /// Filter and TableContents are ignored here, so every item of the folder becomes a row,
        /// whereas Outlook restricts the rows by the filter and by the chosen contents.
        /// </summary>
        public Table GetTable(object Filter = null, object TableContents = null)
        {
            var rows = new List<MailItem>();
            var items = Items;
            for (int i = 0; i < items.Count; i++) rows.Add(new MailItem(this, items[i], ItemId(items[i], i)));
            return new Table(rows);
        }

        /// <summary>
        /// Switches the single explorer to this folder here, whereas Outlook opens a new explorer
        /// window for it.
        /// </summary>
        public void Display() { St.App.ActiveExplorer().CurrentFolder = this; }

        internal bool IsSearch { get { return Json.Bool(D, "search_folder"); } }
        internal List<Dictionary<string, object>> Items { get { return Json.List(D, "items"); } }
        internal string ItemId(Dictionary<string, object> it, int index) { return Json.Str(it, "id") ?? (_local + "I" + (index + 1)); }

        internal IEnumerable<Folder> All()
        {
            yield return this;
            foreach (Folder f in Folders) foreach (Folder g in f.All()) yield return g;
        }

        internal object MakeItem(Dictionary<string, object> it, string localId)
        {
            var m = new MailItem(this, it, localId);
            return m.MessageClass.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase) ? (object)m : new OtherItem(m);
        }
    }

    public sealed class Folders : OlCollection<MAPIFolder>
    {
        internal Folders(IEnumerable<MAPIFolder> l) : base(l) { }
    }

    // Rows over a folder's items (not its subfolders). Columns are MailItem property names.
    public class Table
    {
        private readonly List<MailItem> _rows;
        private int _pos;
        internal Table(List<MailItem> rows) { _rows = rows; Columns = new Columns(); }

        public Columns Columns { get; private set; }
        public bool EndOfTable { get { return _pos >= _rows.Count; } }
        public Row GetNextRow() { return EndOfTable ? null : new Row(_rows[_pos++], new List<string>(Columns.L)); }
    }

    public class Columns
    {
        internal readonly List<string> L = new List<string> { "EntryID", "Subject", "CreationTime", "LastModificationTime", "MessageClass" };
        internal Columns() { }
        public int Count { get { return L.Count; } }
        public void RemoveAll() { L.Clear(); }

        public void Add(string Name)
        {
            // Only public MailItem property names are accepted here; Outlook also accepts property
            // tags and schema names as columns.
            if (Row.Prop(Name) == null) throw Err.Fail("The property \"" + Name + "\" cannot be used as a table column.");
            L.Add(Name);
        }
    }

    public class Row
    {
        private readonly MailItem _item;
        private readonly List<string> _cols;
        internal Row(MailItem item, List<string> cols) { _item = item; _cols = cols; }

        // By column name (one of the table's columns); dates are local DateTime values.
        public object this[string Index]
        {
            get
            {
                // Only a column name is accepted here; Outlook also takes a one-based column
                // number.
                if (!_cols.Exists(c => string.Equals(c, Index, StringComparison.OrdinalIgnoreCase))) throw Err.BadIndex();
                return Prop(Index).GetValue(_item, null);
            }
        }

        internal static PropertyInfo Prop(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var p = typeof(MailItem).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return p != null && p.GetIndexParameters().Length == 0 ? p : null;
        }
    }
}
