/*
 * Drives SearchForm through a Connect add-in hooked up to an Outlook Application, over an index
 * built directly from the mounted stores so that hits carry real EntryIDs. The constructor mounts
 * both files, walks every folder into IndexDb, then unmounts the archive, so the archive is
 * indexed but absent from the session. It then saves the database path to the stored config,
 * connects the add-in and creates the form. Search and Select set the form's controls and call its
 * methods as a user would, and the tests check the list, status, preview, the store file and the
 * index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PstSearch.Addin;
using PstSearch.Core;
using Xunit;
using Ol = Microsoft.Office.Interop.Outlook;

namespace PstSearch.Tests
{
    /// <summary>Okno wyszukiwania z Connect podpietym do zastepczego Outlooka; indeks zbudowany IndexDb
    /// z prawdziwymi EntryID. Archiwum.pst jest w indeksie, ale nie w profilu.</summary>
    public class SearchFormTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "sf-" + Guid.NewGuid().ToString("N"));
        readonly string _mail, _arch, _db;
        readonly Ol.Application _app;
        readonly Connect _c;
        readonly SearchForm _f;

        public SearchFormTests()
        {
            Directory.CreateDirectory(_dir);
            _mail = Path.Combine(_dir, "Poczta.pst");
            _arch = Path.Combine(_dir, "Archiwum.pst");
            _db = Path.Combine(_dir, "index.db");
            // m2 is unread and mentions the word only in its body. m1 and b1 have it in the
            // subject, and b1 is the oldest.
            WriteStore(_mail, Item("m1", "Budżet 2024", "Ewa Nowak", "2024-01-10T10:00:00", "Projekt w skrócie.", false),
                         Item("m2", "Notatka", "Jan Kowalski", "2024-02-10T10:00:00", "Budżet do akceptacji.", true),
                         Item("m4", "Inne", "Jan Kowalski", "2024-03-01T10:00:00", "Nic ciekawego.", false));
            WriteStore(_arch, Item("b1", "Budżet archiwalny", "Anna Wiśniewska", "2019-05-05T10:00:00", "Zestawienie kosztów z 2019 roku.", false));
            var prof = Path.Combine(_dir, "profile.json");
            // The profile starts with no stores and one category, Pilne, which is used by
            // SetCategory later.
            File.WriteAllText(prof, "{\"stores\":[],\"categories\":[{\"name\":\"Pilne\",\"color\":1}]}");
            Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_PROFILE", prof);

            _app = new Ol.Application();
            using (var db = IndexDb.Open(_db, true))
            {
                // Both files are mounted only to read real EntryIDs from the session, and the
                // archive is removed again.
                foreach (var p in new[] { _mail, _arch }) _app.Session.AddStoreEx(p, Ol.OlStoreType.olStoreUnicode);
                foreach (Ol.Store s in _app.Session.Stores)
                {
                    db.SetStore(s.StoreID, s.FilePath, s.DisplayName);
                    Walk(db, s.StoreID, s.GetRootFolder());
                }
                db.Commit();
            }
            foreach (Ol.Store s in _app.Session.Stores)
                if (s.FilePath == _arch) _app.Session.RemoveStore(s.GetRootFolder());
            // Mutate saves the path to the stored settings, which is where the form gets its
            // database path, as MissingIndex also relies on.
            AppConfig.Mutate(c => c.DbPath = _db);

            _c = new Connect();
            Array a = new object[0];
            _c.OnConnection(_app, ExtConnectMode.ext_cm_Startup, null, ref a);
            _f = new SearchForm(_c);
            // Reading Handle creates the window handle, so the controls work without showing the
            // form.
            var h = _f.Handle;
        }

        public void Dispose()
        {
            _f.Dispose();
            Array a = new object[0];
            // Disconnects with the host-shutdown mode after the form is disposed, then clears the
            // profile variable.
            _c.OnDisconnection(ExtDisconnectMode.ext_dm_HostShutdown, ref a);
            Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_PROFILE", null);
            try { Directory.Delete(_dir, true); } catch { }
        }

        static string Item(string id, string subject, string sender, string date, string body, bool unread)
        {
            return "{\"id\":\"" + id + "\",\"subject\":\"" + subject + "\",\"sender_name\":\"" + sender + "\",\"sender_email\":\"x@firma.pl\","
                 + "\"to\":\"Ewa <ewa@firma.pl>\",\"received\":\"" + date + "\",\"body\":\"" + body + "\",\"unread\":" + (unread ? "true" : "false") + "}";
        }

        static void WriteStore(string path, params string[] items)
        {
            File.WriteAllText(path, "{\"display_name\":\"" + Path.GetFileNameWithoutExtension(path)
                + "\",\"folders\":[{\"name\":\"Skrzynka odbiorcza\",\"items\":[" + string.Join(",", items) + "]}]}");
        }

        void Walk(IndexDb db, string key, Ol.MAPIFolder f)
        {
            // Reads each row's EntryID from the folder table and fetches the full item to copy its
            // fields into the index. It then recurses into subfolders so every folder of the store
            // is indexed.
            var t = f.GetTable();
            while (!t.EndOfTable)
            {
                var m = (Ol.MailItem)_app.Session.GetItemFromID((string)t.GetNextRow()["EntryID"]);
                db.Insert(new MailRecord
                {
                    EntryId = m.EntryID, StoreKey = key, FolderPath = f.FolderPath, Subject = m.Subject, Sender = m.SenderName,
                    Recipients = m.To, SentUtc = new DateTimeOffset(m.ReceivedTime).ToUnixTimeSeconds(), Body = m.Body,
                    Unread = m.UnRead ? 1 : 0, Categories = m.Categories, Flag = (int)m.FlagStatus
                });
            }
            foreach (Ol.MAPIFolder sub in f.Folders) Walk(db, key, sub);
        }

        string[] Search(string q, bool outlook, int sort, params int[] scopes)
        {
            _f.SyntaxSwitch.Checked = outlook;
            _f.SortBox.SelectedIndex = sort;
            // Only the scope boxes whose indexes appear in scopes are checked, and with no scopes
            // all are cleared. The unscoped searches still return every match.
            for (int i = 0; i < _f.ScopeBoxes.Count; i++) _f.ScopeBoxes[i].Checked = scopes.Contains(i);
            _f.QueryBox.Text = q;
            _f.DoSearch();
            // Column 3 of each row is the subject, as the assertions compare subjects.
            return _f.HitList.Items.Cast<ListViewItem>().Select(it => it.SubItems[3].Text).ToArray();
        }

        void Select(string q)
        {
            // Uses plain syntax and sort 0, and requires exactly one hit before selecting it for
            // the preview.
            Search(q, false, 0);
            Assert.Single(_f.HitList.Items);
            _f.HitList.Items[0].Selected = true;
            _f.ShowPreview();
        }

        [Fact, Trait("Licence", "Started")]
        public void Search_FillsList_InOrderAndScope_WithBothSyntaxes()
        {
            // Sort 0 is newest first: Notatka (Feb 2024), then Budżet 2024 (Jan 2024), then Budżet
            // archiwalny (2019). The archive matches even though it is not mounted.
            Assert.Equal(new[] { "Notatka", "Budżet 2024", "Budżet archiwalny" }, Search("budżet", false, 0));
            // Sort 1 reverses this to oldest first. The query without diacritics still matches all
            // three.
            Assert.Equal(new[] { "Budżet archiwalny", "Budżet 2024", "Notatka" }, Search("budzet", false, 1));
            // Checking scope box 2 drops Notatka, the only mail whose word is in the body alone.
            Assert.Equal(new[] { "Budżet 2024", "Budżet archiwalny" }, Search("budżet", false, 0, 2));
            // Outlook syntax: subject:budżet matches m1 and b1, and OR nic adds Inne through its
            // body, sorted oldest first.
            Assert.Equal(new[] { "Budżet archiwalny", "Budżet 2024", "Inne" }, Search("subject:budżet OR nic", true, 1));
            Assert.Contains("4", _f.StatusLabel.Text);

            // Puste zapytanie niczego nie zmienia.
            var status = _f.StatusLabel.Text;
            // A whitespace-only query must leave the previous three rows and the status text
            // untouched.
            _f.QueryBox.Text = "  ";
            _f.DoSearch();
            Assert.Equal(3, _f.HitList.Items.Count);
            Assert.Equal(status, _f.StatusLabel.Text);
        }

        [Fact, Trait("Licence", "Started")]
        public void MissingIndex_IsSaidInWords()
        {
            var missing = Path.Combine(_dir, "brak.db");
            // Pointing the saved path at a file that does not exist must give an empty list and a
            // status that names the path.
            AppConfig.Mutate(c => c.DbPath = missing);
            Assert.Empty(Search("budżet", false, 0));
            Assert.Contains(missing, _f.StatusLabel.Text);
        }

        [Fact, Trait("Licence", "Started")]
        public void Preview_OfUnmountedPst_MountsItAndHighlightsTerms_MissingPstIsNotCreated()
        {
            // With the archive file moved away, the preview falls back to the indexed text.
            // Opening the item reports the path, and the missing file must not be created by the
            // attempt.
            File.Move(_arch, _arch + ".bak");
            Select("archiwalny");
            Assert.Contains(Loc.T("(Plik PST jest niedostępny - podgląd z indeksu.)"), _f.PreviewBox.Text);
            _f.OpenSel();
            Assert.Contains(_arch, _f.StatusLabel.Text);
            Assert.False(File.Exists(_arch));
            File.Move(_arch + ".bak", _arch);

            // Once the file is back, selecting the hit mounts the archive into the session and the
            // preview shows the PST text.
            Select("archiwalny");
            var text = _f.PreviewBox.Text;
            Assert.Contains("Zestawienie kosztów z 2019 roku.", text);   // z pliku PST, nie z indeksu (tam bez diakrytykow)
            Assert.Contains(_app.Session.Stores.Cast<Ol.Store>(), s => s.FilePath == _arch);
            _f.PreviewBox.Select(text.IndexOf("archiwalny"), 10);
            // The matched term is selected by its position and must carry the highlight
            // background.
            Assert.Equal(Color.FromArgb(255, 232, 110).ToArgb(), _f.PreviewBox.SelectionBackColor.ToArgb());
        }

        [Fact, Trait("Licence", "Started")]
        public void StateChange_ReachesStoreFileAndIndex()
        {
            Select("notatka");
            // Toggling read on the unread Notatka, then adding Pilne, must reach three places: the
            // store file's JSON, the index row, and the list row.
            _f.ToggleRead();
            _f.SetCategory("Pilne", true);

            var file = File.ReadAllText(_mail);
            Assert.DoesNotContain("\"unread\":true", file);
            Assert.Contains("\"categories\":\"Pilne\"", file);
            using (var db = IndexDb.Open(_db, false))
            {
                var hit = db.Search("notatka", SearchScope.All, SortMode.Newest, 10).Single();
                Assert.Equal(0, hit.Unread);
                Assert.Equal("Pilne", hit.Categories);
            }
            var row = _f.HitList.Items[0];
            Assert.Equal("Pilne", row.SubItems[7].Text);
            // The row is no longer bold after being marked read.
            Assert.False(row.Font.Bold);
        }
    }
}
