using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using PstSearch.Addin;
using PstSearch.Core;
using PstSearch.Core.Licensing;
using Xunit;
using Ol = Microsoft.Office.Interop.Outlook;

namespace PstSearch.Tests
{
    /// <summary>Connect podpiety do zastepczego Outlooka (OnConnection na watku testu, wiec Invoke idzie od razu);
    /// kopie przykladowych plikow PST z stubs/Outlook/sample, Poczta.pst podpieta w profilu.</summary>
    public class AddinTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so each test gets its own directory and
        /// unmodified copies of the PST files.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "addin-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// _extra is a second copy of Archiwum2019.pst under a new name, so the same item numbers
        /// exist in two distinct store files.
        /// </summary>
        readonly string _mail, _arch, _extra;
        readonly Ol.Application _app;
        readonly Connect _c = new Connect();
        /// <summary>
        /// Kept so that Dispose can put the real console back before the add-in is disconnected.
        /// </summary>
        readonly TextWriter _out = Console.Out;
        readonly StringWriter _shown = new StringWriter();

        /// <summary>
        /// Stands in for the ribbon control that Connect's callbacks receive; the only thing the
        /// tests give it is a public Id.
        /// </summary>
        sealed class Ctl
        {
            public Ctl(string id) { Id = id; }
            public string Id { get; private set; }
        }

        public AddinTests()
        {
            Directory.CreateDirectory(_dir);
            var sample = Path.Combine(SourceDir(), "..", "stubs", "Outlook", "sample");
            _mail = Copy(Path.Combine(sample, "Poczta.pst"), "Poczta.pst");
            _arch = Copy(Path.Combine(sample, "Archiwum2019.pst"), "Archiwum2019.pst");
            _extra = Copy(Path.Combine(sample, "Archiwum2019.pst"), "Archiwum2020.pst");
            var prof = Path.Combine(_dir, "profile.json");
            // The category colours 0 and 7 are what GetCategories must report later, as "Pilne:0"
            // and "Prywatne:7".
            File.WriteAllText(prof, "{\"stores\":[],\"categories\":[{\"name\":\"Pilne\",\"color\":0},{\"name\":\"Prywatne\",\"color\":7}]}");
            Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_PROFILE", prof);
            _app = new Ol.Application();
            _app.Session.AddStoreEx(_mail, Ol.OlStoreType.olStoreUnicode);
            Array a = new object[0];
            // Runs on the test thread, so work the add-in marshals with Invoke runs at once rather
            // than waiting for a message loop.
            _c.OnConnection(_app, ExtConnectMode.ext_cm_Startup, null, ref a);
            // Redirected only after connecting, so nothing printed during startup ends up in
            // _shown.
            Console.SetOut(_shown);
        }

        public void Dispose()
        {
            Console.SetOut(_out);
            Array a = new object[0];
            _c.OnDisconnection(ExtDisconnectMode.ext_dm_HostShutdown, ref a);
            Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_PROFILE", null);
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so the samples are
        /// found as tests/../stubs/Outlook/sample whatever the working directory is.
        /// </summary>
        static string SourceDir([CallerFilePath] string src = "") { return Path.GetDirectoryName(src); }

        string Copy(string from, string name)
        {
            var p = Path.Combine(_dir, name);
            File.Copy(from, p);
            return p;
        }

        // EntryID zamontowanego elementu: klucz magazynu + id elementu.
        string Id(string store, string item)
        {
            // FilePath is compared with plain string equality, so store must be the same full path
            // that was mounted; a store that is not mounted throws.
            foreach (Ol.Store s in _app.Session.Stores)
                if (s.FilePath == store) return s.StoreID + item;
            throw new InvalidOperationException(store);
        }

        List<string> Mounted()
        {
            // Order follows the session's Stores, which the unmount test relies on to check mount
            // order.
            return _app.Session.Stores.Select(s => s.FilePath).ToList();
        }

        [Fact, Trait("Licence", "Started")]
        public void RibbonNamesConnectsCallbacksAndLabelsEachControl()
        {
            // Only the Explorer ribbon gets XML; any other ribbon ID, such as the mail read
            // inspector, gives null.
            Assert.Null(_c.GetCustomUI("Microsoft.Outlook.Mail.Read"));
            var x = XDocument.Parse(_c.GetCustomUI("Microsoft.Outlook.Explorer"));
            // IDs appear in document order, and elements without an id attribute are dropped by
            // the null filter.
            Assert.Equal(new[] { "PstSearchGroup", "PstSearchOpen", "PstSearchManage", "PstSearchLicGroup", "PstSearchLicActivate", "PstSearchLicAccount" },
                x.Descendants().Select(e => (string)e.Attribute("id")).Where(i => i != null));
            // Every attribute starting with "on" or "get" must name a public Connect method,
            // because a host resolves callbacks by that name through reflection.
            foreach (var at in x.Descendants().Attributes().Where(at => at.Name.LocalName.StartsWith("on") || at.Name.LocalName.StartsWith("get")))
                Assert.True(typeof(Connect).GetMethod(at.Value) != null, at.Value);

            Assert.Equal("PST Search", _c.GetLabel(new Ctl("PstSearchGroup")));
            Assert.Equal("PST Search", _c.GetLabel(new Ctl("PstSearchOpen")));
            Assert.Equal(Loc.T("Ustawienia"), _c.GetLabel(new Ctl("PstSearchManage")));
            Assert.Equal(Loc.L("lic.menu.group"), _c.GetLabel(new Ctl("PstSearchLicGroup")));
            Assert.Equal(LicenseService.Instance.RibbonLabel(), _c.GetLabel(new Ctl("PstSearchLicActivate")));
            Assert.Equal(Loc.L("lic.menu.account"), _c.GetLabel(new Ctl("PstSearchLicAccount")));
            Assert.Equal(Loc.T("Ustawienia"), _c.GetScreentip(new Ctl("PstSearchManage")));

            // Dwa szybkie klikniecia "PST Search", gdy okno jeszcze powstaje: jedno okno wyszukiwania.
            _c.OnOpenSearch(new Ctl("PstSearchOpen"));
            // The second click comes before the first window exists, and it must not open another
            // one.
            _c.OnOpenSearch(new Ctl("PstSearchOpen"));
            // The SearchForm appears on another thread, so OpenForms is read under a lock.
            Func<int> forms = () => { lock (Application.OpenForms) return Application.OpenForms.OfType<SearchForm>().Count(); };
            // Waits up to 10 seconds for the first window, then gives a second window 1.5 seconds
            // to appear before counting exactly one.
            Assert.True(SpinWait.SpinUntil(() => forms() > 0, 10000));
            Thread.Sleep(1500);
            Assert.Equal(1, forms());
        }

        [Fact, Trait("Licence", "Started")]
        public void PreviewHeadersAndOpenReadTheMountedItem()
        {
            var id = Id(_mail, "00000001");
            var p = _c.GetPreview(id);
            Assert.Equal("Jan Kowalski <jan.kowalski@firma.pl>", p.From);
            Assert.Contains("fakturę za grudzień", p.Body);
            Assert.Equal(new[] { "faktura_12_2026.pdf", "uwagi.txt" }, p.Attachments);
            Assert.Equal("Ewa Nowak <ewa.nowak@example.pl>", p.ToDisp);
            Assert.Equal(new[] { "ewa.nowak@example.pl" }, p.ToAddrs);
            Assert.Equal(new[] { "biuro@firma.pl" }, p.CcAddrs);
            Assert.True(p.Unread);
            // tylko HTML: tresc bez znacznikow; nadawca Exchange (X.500): adres z naglowka From
            var html = _c.GetPreview(Id(_mail, "00000002")).Body;
            Assert.Contains("spotkaniu", html);
            Assert.DoesNotContain("<", html);
            Assert.Equal("Piotr Zieliński <piotr.zielinski@firma.pl>", _c.GetPreview(Id(_mail, "00000003")).From);

            Assert.Contains("Message-ID: <f12-2026@firma.pl>", _c.GetHeaders(id));
            // A message without stored headers gives an empty string, not null.
            Assert.Equal("", _c.GetHeaders(Id(_mail, "00000004")));

            Assert.True(_c.TryOpen(id));
            // The first 40 characters are kept and FFFFFFFF appended, giving an ID that resolves
            // to no item. TryOpen returns false, and since only one display line is expected, the
            // failed open printed nothing.
            Assert.False(_c.TryOpen(id.Substring(0, 40) + "FFFFFFFF"));
            Assert.Equal("Outlook: display 'Faktura 12/2026' from jan.kowalski@firma.pl [attachments: faktura_12_2026.pdf, uwagi.txt]",
                _shown.ToString().Trim());
        }

        [Fact, Trait("Licence", "Started")]
        public void ComposeRepliesToOneForwardsSeveralAndRevealShowsTheFolder()
        {
            string one = Id(_mail, "00000001"), two = Id(_mail, "00000002");
            // A null result means success; reply and forward each print one display line, as
            // listed below.
            Assert.Null(_c.TryCompose("reply", new[] { one }));
            Assert.Null(_c.TryCompose("forward", new[] { one, two }));
            // Replying to several items returns null but opens nothing: no output line belongs to
            // it.
            Assert.Null(_c.TryCompose("reply", new[] { one, two }));   // odpowiedz na kilka: nic
            // One unresolvable ID makes the whole forward fail with the message and print nothing.
            // The successful forward of two items shows an empty subject, with both attached as
            // .msg files.
            Assert.Equal(Loc.T("Nie udało się otworzyć wiadomości (mogła zostać przeniesiona lub usunięta z pliku PST)."),
                _c.TryCompose("forward", new[] { one, one.Substring(0, 40) + "FFFFFFFF" }));
            // Item 00000004 lies in the sent folder: reveal prints the folder path and then
            // selects the item.
            Assert.Null(_c.TryReveal(Id(_mail, "00000004")));
            Assert.Equal(new[]
            {
                "Outlook: display 'RE: Faktura 12/2026' to jan.kowalski@firma.pl",
                "Outlook: display '' [attachments: Faktura 12_2026.msg, Spotkanie w czwartek.msg]",
                "Outlook: show folder \\\\Poczta\\Elementy wysłane",
                "Outlook: select 'RE: Faktura 12/2026'",
            }, _shown.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact, Trait("Licence", "Started")]
        public void ChangeItemSavesReadStateAndCategoriesToTheStoreFile()
        {
            var cats = _c.GetCategories();
            Assert.Equal(new[] { "Pilne:0", "Prywatne:7" }, cats.Select(c => c.Name + ":" + c.Color));
            // Categories are joined with the current culture's list separator plus a space, so the
            // expected strings follow the machine's culture.
            var sep = CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ";
            var id = Id(_mail, "00000001");

            // ChangeItem applies the lambda to the item, saves it, and returns the new state.
            var st = _c.ChangeItem(id, m => { m.UnRead = false; m.Categories = Connect.ToggleCategory(m.Categories, cats[0].Name, true); });
            Assert.Null(st.Error);
            Assert.False(st.Unread);
            // The item already had "Czerwona kategoria", so "Pilne" is appended after it.
            Assert.Equal("Czerwona kategoria" + sep + "Pilne", st.Categories);
            Assert.Contains("Pilne", File.ReadAllText(_mail));
            // A second Application, separate from the add-in's, reads the item back, showing that
            // the change reached the store file.
            var saved = (Ol.MailItem)new Ol.Application().Session.GetItemFromID(id);
            Assert.False(saved.UnRead);
            // LastModTicks holds the UTC ticks of the saved LastModificationTime.
            Assert.Equal(st.LastModTicks, saved.LastModificationTime.ToUniversalTime().Ticks);

            // Removal ignores case: "czerwona KATEGORIA" removes "Czerwona kategoria" and leaves
            // "Pilne".
            st = _c.ChangeItem(id, m => m.Categories = Connect.ToggleCategory(m.Categories, "czerwona KATEGORIA", false));
            Assert.Equal("Pilne", st.Categories);
            // Both ';' and ',' split the list, and matching ignores case. Adding "A" to "a; B,A"
            // drops both "a" and "A", keeps "B", and appends "A", giving "B" + sep + "A".
            Assert.Equal("B" + sep + "A", Connect.ToggleCategory("a; B,A", "A", true));
            Assert.Equal(Loc.T("Nie znaleziono wiadomości (plik PST nie jest podpięty albo mail został przeniesiony)."),
                _c.ChangeItem(id.Substring(0, 40) + "FFFFFFFF", m => { }).Error);
        }

        [Fact, Trait("Licence", "Started")]
        public void UnmountOursDetachesOnlyWhatEnsureMountedAdded()
        {
            // The test itself mounts _arch, so the add-in does not count it as its own.
            Assert.Null(_c.Mount(_arch));
            Assert.Null(_c.EnsureMounted(_arch));    // juz podpiety: nie nasz
            Assert.Null(_c.EnsureMounted(_mail));
            // Only _extra is newly mounted by EnsureMounted, so it is the only store recorded for
            // UnmountOurs.
            Assert.Null(_c.EnsureMounted(_extra));
            Assert.Equal(new[] { _mail, _arch, _extra }, Mounted());
            var id = Id(_extra, "A0000001");
            Assert.Equal("Umowa najmu biura", _c.GetPreview(id).Subject);

            _c.UnmountOurs();
            Assert.Equal(new[] { _mail, _arch }, Mounted());
            // The same item number is no longer found in the detached copy, yet is still found in
            // _arch.
            Assert.Null(_c.GetPreview(id));
            Assert.NotNull(_c.GetPreview(Id(_arch, "A0000001")));
        }
    }
}
