// Stand-in for Outlook's object model (no Outlook here) - not Outlook itself.
// Application, NameSpace, explorers, views and categories. What Outlook would show on screen is
// printed as one "Outlook: ..." line on standard output.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        private readonly NameSpace _ns;
        private Explorer _explorer;

        public Application() { _ns = new NameSpace(this); }

        public NameSpace Session { get { return _ns; } }
        public NameSpace GetNamespace(string Type) { return _ns; }
        /// <summary>
        /// A fixed string here; Outlook reports the version of the installed program.
        /// </summary>
        public string Version { get { return "16.0.0.0"; } }
        /// <summary>
        /// Does nothing here, unlike Outlook, which closes the application.
        /// </summary>
        public void Quit() { }

        public object CreateItem(OlItemType ItemType)
        {
            // Only mail items can be created here; Outlook creates an item of any OlItemType
            // value.
            if (ItemType != OlItemType.olMailItem) throw Err.Fail("The stand-in creates mail items only.");
            return new MailItem(null, new Dictionary<string, object> { { "class", "IPM.Note" } }, "");
        }

        /// <summary>
        /// Creates an explorer on first call here, whereas Outlook returns null when no explorer
        /// window is open.
        /// </summary>
        public Explorer ActiveExplorer() { return _explorer ?? (_explorer = new Explorer()); }

        public Explorers Explorers { get { return new Explorers(_explorer == null ? new Explorer[0] : new[] { _explorer }); } }
    }

    public class NameSpace
    {
        private readonly Application _app;
        internal NameSpace(Application app) { _app = app; }

        public Stores Stores
        {
            get { return new Stores(Profile.Load().Stores.ConvertAll(p => new Store(_app, p))); }
        }

        // The profile's "default" store when mounted, else the first mounted store; null when none.
        public Store DefaultStore
        {
            get
            {
                var pr = Profile.Load();
                var l = pr.Stores;
                if (l.Count == 0) return null;
                string d = pr.Default;
                foreach (string p in l) if (d != null && Profile.Same(Full(p), Full(d))) return new Store(_app, p);
                return new Store(_app, l[0]);
            }
        }

        public Categories Categories
        {
            get
            {
                var pr = Profile.Load();
                var res = new List<Category>();
                if (pr.D.ContainsKey("categories"))
                    foreach (var c in Json.List(pr.D, "categories"))
                        res.Add(new Category(Json.Str(c, "name") ?? "", (OlCategoryColor)Json.Int(c, "color", -1)));
                else
                {
                    res.Add(new Category("Czerwona kategoria", OlCategoryColor.olCategoryColorRed));
                    res.Add(new Category("Niebieska kategoria", OlCategoryColor.olCategoryColorBlue));
                    res.Add(new Category("Ważne", OlCategoryColor.olCategoryColorYellow));
                }
                return new Categories(res);
            }
        }

        // An item of a mounted store; COMException (MAPI_E_NOT_FOUND) otherwise.
        public object GetItemFromID(string EntryIDItem, object EntryIDStore = null)
        {
            string id = EntryIDItem ?? "", sid = EntryIDStore as string;
            if (id.Length > 40)
            {
                string key = id.Substring(0, 40);
                if (string.IsNullOrEmpty(sid) || Profile.Same(sid, key))
                    foreach (string p in Profile.Load().Stores)
                        if (Profile.Same(Profile.KeyOf(p), key))
                        {
                            object o = new Store(_app, p).FindItem(id.Substring(40));
                            if (o != null) return o;
                        }
            }
            throw Err.NotFound("The operation failed. An object could not be found.");
        }

        // Mounts a store file (creates an empty one when missing). No-op when already mounted.
        public void AddStoreEx(object Store, OlStoreType Type)
        {
            // Type is ignored here; Outlook uses it to choose the format of a store file it
            // creates.
            string path = Store as string;
            if (string.IsNullOrEmpty(path)) throw Err.Fail("A store file path is required.");
            path = Full(path);
            try
            {
                if (File.Exists(path)) Json.Read(path);
                else Json.Write(path, new Dictionary<string, object> { { "display_name", System.IO.Path.GetFileNameWithoutExtension(path) }, { "folders", new object[0] } });
            }
            catch (Exception ex) { throw Err.Fail("The file " + path + " is not an Outlook data file (.pst): " + ex.Message); }
            var pr = Profile.Load();
            var l = pr.Stores;
            foreach (string p in l) if (Profile.Same(Full(p), path)) return;
            l.Add(path);
            pr.Stores = l;
            pr.Save();
        }

        // Unmounts the store the folder belongs to.
        public void RemoveStore(MAPIFolder Folder)
        {
            var f = Folder as Folder;
            if (f == null) throw Err.Fail("Not a folder of this session.");
            string path = Full(f.St.FilePath);
            var pr = Profile.Load();
            var l = pr.Stores;
            int n = l.RemoveAll(p => Profile.Same(Full(p), path));
            if (n == 0) throw Err.Fail("The store " + path + " is not in the profile.");
            pr.Stores = l;
            if (pr.Default != null && Profile.Same(Full(pr.Default), path)) pr.Default = null;
            pr.Save();
        }

        internal static string Full(string p) { try { return System.IO.Path.GetFullPath(p); } catch { return p; } }
    }

    public sealed class Stores : OlCollection<Store>
    {
        internal Stores(IEnumerable<Store> l) : base(l) { }
    }

    public sealed class Categories : OlCollection<Category>
    {
        internal Categories(IEnumerable<Category> l) : base(l) { }
    }

    public class Category
    {
        internal Category(string name, OlCategoryColor color) { Name = name; Color = color; }
        public string Name { get; private set; }
        public OlCategoryColor Color { get; private set; }
    }

    public sealed class Explorers : OlCollection<Explorer>
    {
        internal Explorers(IEnumerable<Explorer> l) : base(l) { }
    }

    public class Explorer
    {
        private MAPIFolder _folder;
        private View _view;
        internal Explorer() { WindowState = OlWindowState.olNormalWindow; }

        public MAPIFolder CurrentFolder
        {
            get { return _folder; }
            set
            {
                if (value == null) throw Err.Fail("A folder is required.");
                _folder = value; _view = null;
                Console.WriteLine("Outlook: show folder " + value.FolderPath);
            }
        }

        public OlWindowState WindowState { get; set; }

        public object CurrentView
        {
            get { return _view ?? (_view = _folder != null && _folder.Views.Count > 0 ? _folder.Views[1] : new View("Lista")); }
        }

        /// <summary>
        /// Both do nothing here; in Outlook Activate brings the window to the front and
        /// ClearSelection empties the selection.
        /// </summary>
        public void Activate() { }
        public void ClearSelection() { }

        // Selects an item of the current folder; throws for an item of another folder, as Outlook does.
        public void AddToSelection(object Item)
        {
            var it = Item as IItem;
            if (it == null || _folder == null || it.Parent == null || !Profile.Same(it.Parent.EntryID, _folder.EntryID))
                throw Err.Fail("The item is not in the current folder of the explorer.");
            Console.WriteLine("Outlook: select '" + it.Subject + "'");
        }
    }

    public sealed class Views : OlCollection<View>
    {
        internal Views(IEnumerable<View> l) : base(l) { }
    }

    public class View
    {
        internal View(string name) { Name = name; ViewType = OlViewType.olTableView; Filter = ""; }
        public string Name { get; private set; }
        public OlViewType ViewType { get; private set; }
        public string Filter { get; set; }
        /// <summary>
        /// Does nothing here, and Filter is never applied to any item list, unlike Outlook, which
        /// applies the view to the folder.
        /// </summary>
        public void Apply() { }
    }
}
