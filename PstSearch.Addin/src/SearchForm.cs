/*
 * Runs a search window over the local mail index and acts on the hits through the Connect helpers.
 * The query box, scope toggles, sort box and syntax switch all lead to RunSearch, which checks the
 * license and then calls DoSearch; DoSearch fills HitList with one row per SearchHit, kept in the
 * row's Tag. Selection changes enable the toolbar buttons and redraw the preview, which highlights
 * the terms stored in _terms by the last search. State changes go first to Outlook, then to the
 * index, then to the row. An index refresh starts an external process that a one-second timer
 * polls until it exits, and then the search runs again.
 */
using Outlook = Microsoft.Office.Interop.Outlook;

using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using PstSearch.Core;
using PstSearch.Core.Licensing;

namespace PstSearch.Addin
{
    /// <summary>
    /// Message details that Connect.GetPreview returns for the preview pane; ShowPreview prefers
    /// ToDisp and CcDisp over To and Cc when they are not empty.
    /// </summary>
    internal sealed class MailPreview
    {
        public string Subject, From, To, Cc, Date, Categories, Body;
        public string ToDisp, CcDisp;
        public bool Unread;
        public int Flag, Importance;
        public List<string> Attachments = new List<string>();
        public List<string> FromAddrs = new List<string>();
        public List<string> ToAddrs = new List<string>();
        public List<string> CcAddrs = new List<string>();
    }

    /// <summary>Per-row Outlook item state cached at search time.</summary>
    internal sealed class ItemState
    {
        public string Error;     // non-null = unavailable
        public bool Unread;
        public string Categories;
        public int Flag = 0;       // OlFlagStatus: 0 none, 1 complete, 2 marked
        public int Importance;     // OlImportance: 1 normal, 0 low, 2 high
        /// <summary>
        /// Passed to IndexDb.UpdateStateDirect together with the other fields; the SearchHit in the
        /// row is not given this value.
        /// </summary>
        public long LastModTicks;  // LastModificationTime.Ticks
    }

    /// <summary>
    /// Entries from Connect.GetCategories; ShowCategories reads only Name from them to build the
    /// category menu.
    /// </summary>
    internal sealed class CategoryInfo
    {
        public string Name;
        public int Color;
    }

    /// <summary>Okno wyszukiwania: zapytanie do indeksu, lista trafien, podglad i akcje na wiadomosciach
    /// (przez pomocnikow Connect). Dziala na wlasnym watku UI.</summary>
    internal sealed class SearchForm : Form
    {
        /// <summary>
        /// Maximum number of hits asked from the index per search, so the "found" count in the
        /// status line never goes above 1000 even when more messages match.
        /// </summary>
        private const int Limit = 1000;
        /// <summary>
        /// Background colour for highlighted search terms in the preview.
        /// </summary>
        private static readonly Color Hl = Color.FromArgb(255, 232, 110);
        /// <summary>
        /// A category string may separate its names with commas or semicolons; HasCat and
        /// ShowCategories both split on these.
        /// </summary>
        private static readonly char[] CatSep = { ',', ';' };

        private readonly Connect _c;
        internal readonly TextBox QueryBox = new TextBox { Width = 280 };
        internal readonly List<CheckBox> ScopeBoxes = new List<CheckBox>();
        internal readonly ComboBox SortBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        internal readonly ToggleSwitch SyntaxSwitch = new ToggleSwitch();
        internal readonly ListView HitList = new ListView();
        internal readonly RichTextBox PreviewBox = new RichTextBox();
        internal readonly Label StatusLabel = new Label();
        private readonly ToolStrip _bar = new ToolStrip();
        private readonly ContextMenuStrip _catMenu = new ContextMenuStrip();
        /// <summary>
        /// _one buttons are enabled only when exactly one row is selected, _any buttons when at
        /// least one is.
        /// </summary>
        private readonly List<ToolStripItem> _one = new List<ToolStripItem>(), _any = new List<ToolStripItem>();
        private readonly ToolStripButton _refresh;
        /// <summary>
        /// Started only by RefreshIndex and stopped by Poll once the indexer process has exited.
        /// </summary>
        private readonly Timer _poll = new Timer { Interval = 1000 };
        private readonly Font _bold;
        /// <summary>
        /// Terms from the last successful search, in the same syntax it used; ShowPreview
        /// highlights them.
        /// </summary>
        private List<string> _terms = new List<string>();
        /// <summary>
        /// The hit now shown in the preview; ShowPreview skips the redraw when the selection still
        /// points to it, so code that changes a hit sets it to null first.
        /// </summary>
        private SearchHit _shown;
        /// <summary>
        /// Not null while an index refresh is running; RefreshIndex uses it to refuse a second
        /// start.
        /// </summary>
        private Process _indexerProcess;

        internal SearchForm(Connect c)
        {
            _c = c;
            Text = "PST Search - " + Loc.T("Wyszukiwanie");
            Font = new Font("Segoe UI", 9f);
            BackColor = Theme.W;
            ForeColor = Theme.Text;
            Size = new Size(1220, 760);
            StartPosition = FormStartPosition.CenterScreen;
            _bold = new Font(Font, FontStyle.Bold);

            // Gora: zapytanie, zakres, sortowanie, skladnia.
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6, 6, 6, 2) };
            QueryBox.Margin = new Padding(3, 5, 3, 3);
            // SuppressKeyPress keeps Enter from also reaching the text box as a key press.
            QueryBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; RunSearch(); } };
            var go = new Button { Text = Loc.T("Szukaj"), AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Theme.Accent, ForeColor = Color.White };
            go.FlatAppearance.BorderSize = 0;
            go.Click += (s, e) => RunSearch();
            top.Controls.Add(QueryBox);
            top.Controls.Add(go);
            // The labels and flags are parallel arrays: index i of one must match index i of the
            // other, because the flag goes into the box's Tag.
            var scopes = new[] { "Nadawca", "Odbiorca", "Temat", "Treść", "Załączniki" };
            var flags = new[] { SearchScope.Sender, SearchScope.Recipient, SearchScope.Subject, SearchScope.Body, SearchScope.Attachments };
            for (int i = 0; i < scopes.Length; i++)
            {
                var cb = new CheckBox { Text = Loc.T(scopes[i]), Tag = flags[i], Appearance = Appearance.Button, AutoSize = true, FlatStyle = FlatStyle.Flat,
                                        BackColor = Theme.C(243, 243, 243), Padding = new Padding(6, 1, 6, 1), TextAlign = ContentAlignment.MiddleCenter };
                cb.FlatAppearance.BorderColor = Theme.C(200, 200, 200);
                // Toggling a scope recolours the button and searches again; RunSearch does nothing
                // while the query is empty.
                cb.CheckedChanged += (s, e) =>
                {
                    var b = (CheckBox)s;
                    b.BackColor = b.Checked ? Theme.Mix(Theme.W, Theme.Accent, 0.3f) : Theme.C(243, 243, 243);
                    RunSearch();
                };
                ScopeBoxes.Add(cb);
                top.Controls.Add(cb);
            }
            SortBox.Items.AddRange(new object[] { Loc.T("Najnowsze"), Loc.T("Najstarsze") });
            SortBox.SelectedIndex = 0;
            SortBox.Margin = new Padding(12, 5, 3, 3);
            SortBox.SelectedIndexChanged += (s, e) => RunSearch();
            SyntaxSwitch.Text = Loc.T("Składnia Outlooka");
            SyntaxSwitch.Margin = new Padding(12, 6, 3, 3);
            SyntaxSwitch.CheckedChanged += (s, e) => RunSearch();
            top.Controls.Add(SortBox);
            top.Controls.Add(SyntaxSwitch);

            // Pasek akcji na zaznaczonych wiadomosciach.
            _bar.GripStyle = ToolStripGripStyle.Hidden;
            _bar.Font = Font;
            _catMenu.Font = Font;
            _bar.BackColor = Theme.W;
            _any.Add(Btn("Otwórz", OpenSel));
            _one.Add(Btn("Odpowiedz", () => Compose("reply")));
            _one.Add(Btn("Odpowiedz wszystkim", () => Compose("replyall")));
            _any.Add(Btn("Przekaż dalej", () => Compose("forward")));
            _any.Add(Btn("Pokaż w folderze", Reveal));
            _any.Add(Btn("Nagłówki", ShowHeaders));
            _bar.Items.Add(new ToolStripSeparator());
            _any.Add(Btn("Przeczytana/nieprzeczytana", ToggleRead));
            _any.Add(Btn("Flaga", ToggleFlag));
            // Declared before assignment so the lambda can capture the button and pass it to
            // ShowCategories, which places the menu under it.
            ToolStripButton cat = null;
            cat = Btn("Kategorie", () => ShowCategories(cat));
            cat.Text += " ▾";
            _any.Add(cat);
            _bar.Items.Add(new ToolStripSeparator());
            _any.Add(Btn("Dołącz plik PST", MountSel));
            // Kept out of _one and _any, so selection does not change its state; RefreshIndex and
            // Poll turn it off and on instead.
            _refresh = Btn("Odśwież indeks", RefreshIndex);
            Btn("Ustawienia", () => _c.StartIndexer(""));

            HitList.View = View.Details;
            HitList.FullRowSelect = true;
            HitList.MultiSelect = true;
            HitList.HideSelection = false;
            HitList.Dock = DockStyle.Fill;
            var cols = new[] { "", "Data", "Od", "Temat", "Folder", "Plik PST", "Załączniki", "Kategorie" };
            var widths = new[] { 26, 120, 180, 330, 150, 130, 160, 120 };
            // The first, unnamed column holds the flag mark that Fill writes; only named headers
            // go through Loc.T.
            for (int i = 0; i < cols.Length; i++) HitList.Columns.Add(cols[i].Length > 0 ? Loc.T(cols[i]) : "", widths[i]);
            HitList.SelectedIndexChanged += (s, e) => { UpdateButtons(); ShowPreview(); };
            HitList.DoubleClick += (s, e) => OpenSel();
            HitList.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.Handled = true; OpenSel(); } };

            PreviewBox.ReadOnly = true;
            PreviewBox.BackColor = Theme.W;
            PreviewBox.BorderStyle = BorderStyle.None;
            PreviewBox.Dock = DockStyle.Fill;
            PreviewBox.DetectUrls = false;

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            split.Panel1.Controls.Add(HitList);
            split.Panel2.Controls.Add(PreviewBox);
            // Puts the splitter at 45% of the height once the form has its size; any exception
            // from setting the distance is ignored and the default position stays.
            Load += (s, e) => { try { split.SplitterDistance = split.Height * 45 / 100; } catch { } };

            StatusLabel.Dock = DockStyle.Bottom;
            StatusLabel.Height = 26;
            StatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            StatusLabel.AutoEllipsis = true;
            StatusLabel.Padding = new Padding(6, 0, 6, 0);

            // Kolejnosc dokowania: ostatnio dodany dokuje sie pierwszy.
            Controls.Add(split);
            Controls.Add(_bar);
            Controls.Add(top);
            Controls.Add(StatusLabel);
            // The timer tick is wired here, but the timer does not run until RefreshIndex starts
            // it.
            _poll.Tick += (s, e) => Poll();
            // With no rows yet, every selection-dependent button starts disabled.
            UpdateButtons();
            ShowIndexInfo();
        }

        /// <summary>
        /// Buttons appear on the bar in the order Btn is called, between the separators added in
        /// the constructor.
        /// </summary>
        private ToolStripButton Btn(string text, Action a)
        {
            var b = new ToolStripButton(Loc.T(text)) { DisplayStyle = ToolStripItemDisplayStyle.Text };
            b.Click += (s, e) => a();
            _bar.Items.Add(b);
            return b;
        }

        /// <summary>Connect: przywrocenie okna, gdy jest juz otwarte.</summary>
        internal void BringUp()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            BringToFront();
        }

        /// <summary>
        /// First selected row in list order, or null; actions that use Sel act on that row only,
        /// even under multi-select.
        /// </summary>
        private SearchHit Sel { get { var l = SelRows(); return l.Count > 0 ? (SearchHit)l[0].Tag : null; } }

        // Items[i].Selected, bo SelectedItems pod Mono jest pusta, dopoki lista nie ma uchwytu.
        private List<ListViewItem> SelRows()
        {
            var l = new List<ListViewItem>();
            foreach (ListViewItem it in HitList.Items) if (it.Selected) l.Add(it);
            return l;
        }

        /// <summary>
        /// Example: with three rows selected, every _any button is enabled and both reply buttons
        /// are disabled.
        /// </summary>
        private void UpdateButtons()
        {
            int n = SelRows().Count;
            foreach (var b in _any) b.Enabled = n > 0;
            foreach (var b in _one) b.Enabled = n == 1;
        }

        /// <summary>
        /// Reads the configured index path each time; a missing file shows NoIndex and an opening
        /// error shows its message.
        /// </summary>
        private void ShowIndexInfo()
        {
            var path = AppConfig.Load().DbPath;
            if (!File.Exists(path)) { StatusLabel.Text = NoIndex(path); return; }
            try { using (var db = IndexDb.Open(path, false)) StatusLabel.Text = string.Format(Loc.T("W indeksie: {0} wiadomości."), db.CountMails()); }
            catch (Exception ex) { StatusLabel.Text = Loc.T("Błąd indeksu: ") + ex.Message; }
        }

        private static string NoIndex(string path)
        {
            return Loc.T("Brak indeksu - uruchom indeksowanie (Odśwież indeks albo Ustawienia). Plik: ") + path;
        }

        // --- wyszukiwanie ---

        /// <summary>Straz licencji przed wyszukiwaniem; puste zapytanie niczego nie zmienia.</summary>
        private void RunSearch()
        {
            if (QueryBox.Text.Trim().Length == 0) return;
            string key;
            // The key returned by AllowSearch is turned into the shown message by Loc.L; the hit
            // list is left as it was.
            if (!LicenseService.Instance.AllowSearch(out key)) { StatusLabel.Text = Loc.L(key); return; }
            DoSearch();
        }

        /// <summary>Wyszukiwanie wg stanu okna: zapytanie, zakres, sortowanie, skladnia.</summary>
        internal void DoSearch()
        {
            var q = QueryBox.Text.Trim();
            if (q.Length == 0) return;
            var path = AppConfig.Load().DbPath;
            if (!File.Exists(path)) { StatusLabel.Text = NoIndex(path); return; }
            // Starts from SearchScope.All and ORs in the flag of each checked box; how IndexDb
            // reads the combined value is up to IndexDb.
            var scope = SearchScope.All;
            foreach (var cb in ScopeBoxes) if (cb.Checked) scope |= (SearchScope)cb.Tag;
            // Index 1 is the "oldest" entry; any other index, including 0, sorts newest first.
            var sort = SortBox.SelectedIndex == 1 ? SortMode.Oldest : SortMode.Newest;
            bool ol = SyntaxSwitch.Checked;
            List<SearchHit> hits;
            long total;
            try
            {
                using (var db = IndexDb.Open(path, false))
                {
                    // The switch chooses between the Outlook-style parser and the plain one; the
                    // same choice picks the term extractor below, so highlighting matches the
                    // query syntax.
                    hits = ol ? db.SearchOutlook(q, scope, sort, Limit) : db.Search(q, scope, sort, Limit);
                    total = db.CountMails();
                }
            }
            catch (Exception ex)
            {
                Log.Write("Wyszukiwanie: " + ex.Message);
                StatusLabel.Text = Loc.T("Błąd wyszukiwania: ") + ex.Message;
                return;
            }
            _terms = ol ? IndexDb.ExtractTermsOutlook(q) : IndexDb.ExtractTerms(q);
            // The preview is cleared below, so the cached hit must be forgotten to let the next
            // selection redraw it.
            _shown = null;
            HitList.BeginUpdate();
            HitList.Items.Clear();
            foreach (var h in hits)
            {
                // Eight empty cells give the row as many subitems as there are columns, so Fill
                // can set them by index.
                var it = new ListViewItem(new string[8]) { Tag = h };
                Fill(it);
                HitList.Items.Add(it);
            }
            HitList.EndUpdate();
            PreviewBox.Clear();
            UpdateButtons();
            StatusLabel.Text = string.Format(Loc.T("Znaleziono: {0} (w indeksie: {1} wiadomości)."), hits.Count, total);
        }

        /// <summary>
        /// Writes the eight columns of a row from its SearchHit. The date comes from Unix seconds
        /// shown in local time, with 0 or less giving an empty cell; the store path is cut down to
        /// its file name; null values become empty text. Unread rows (Unread == 1) are drawn in
        /// bold.
        /// </summary>
        private void Fill(ListViewItem it)
        {
            var h = (SearchHit)it.Tag;
            string[] v =
            {
                h.Flag == 2 ? "⚑" : h.Flag == 1 ? "✓" : "",
                h.SentUtc > 0 ? DateTimeOffset.FromUnixTimeSeconds(h.SentUtc).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "",
                h.Sender, h.Subject, h.FolderPath, Path.GetFileName(h.StorePath ?? ""), h.AttNames, h.Categories
            };
            for (int i = 0; i < v.Length; i++) it.SubItems[i].Text = v[i] ?? "";
            it.Font = h.Unread == 1 ? _bold : HitList.Font;
        }

        // --- podglad ---

        /// <summary>Podglad zaznaczonego trafienia: z Outlooka (po podpieciu pliku PST, gdy trzeba),
        /// inaczej z indeksu. Szukane slowa podswietlone.</summary>
        internal void ShowPreview()
        {
            var h = Sel;
            if (h == _shown) return;
            _shown = h;
            PreviewBox.Clear();
            if (h == null) return;
            var p = _c.GetPreview(h.EntryId);
            if (p == null && !string.IsNullOrEmpty(h.StorePath) && File.Exists(h.StorePath))
            {
                var err = _c.EnsureMounted(h.StorePath);
                if (err != null) StatusLabel.Text = err;
                p = _c.GetPreview(h.EntryId);
            }
            var sb = new StringBuilder();
            string body;
            if (p != null)
            {
                Line(sb, "Od", p.From);
                Line(sb, "Do", string.IsNullOrEmpty(p.ToDisp) ? p.To : p.ToDisp);
                Line(sb, "DW", string.IsNullOrEmpty(p.CcDisp) ? p.Cc : p.CcDisp);
                Line(sb, "Data", p.Date);
                Line(sb, "Temat", p.Subject);
                Line(sb, "Kategorie", p.Categories);
                Line(sb, "Załączniki", string.Join("; ", p.Attachments.ToArray()));
                body = p.Body;
            }
            else
            {
                body = "";
                // A failure to read the index leaves the body empty and is only logged, so the
                // header lines are still shown.
                try { using (var db = IndexDb.Open(AppConfig.Load().DbPath, false)) body = db.GetBodyText(h.Id); }
                catch (Exception ex) { Log.Write("Podglad z indeksu: " + ex.Message); }
                sb.AppendLine(Loc.T("(Plik PST jest niedostępny - podgląd z indeksu.)"));
                Line(sb, "Od", h.Sender);
                Line(sb, "Data", h.SentUtc > 0 ? DateTimeOffset.FromUnixTimeSeconds(h.SentUtc).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "");
                Line(sb, "Temat", h.Subject);
                Line(sb, "Folder", h.FolderPath);
                Line(sb, "Plik PST", h.StorePath);
                Line(sb, "Kategorie", h.Categories);
                Line(sb, "Załączniki", h.AttNames);
            }
            // Header lines, a blank line, then the body; this text is what the term positions
            // below refer to.
            PreviewBox.Text = sb.ToString() + "\n" + (body ?? "");
            // Fold zachowuje dlugosc tekstu, wiec pozycje trafien pasuja do tekstu podgladu.
            var t = TextFold.Fold(PreviewBox.Text);
            // Matching is ordinal and case-sensitive on the folded text, and each search resumes
            // after the end of the last match, so overlaps are skipped: term "aa" in "aaa" is
            // highlighted once, at 0.
            foreach (var term in _terms)
                for (int i = t.IndexOf(term, StringComparison.Ordinal); i >= 0; i = t.IndexOf(term, i + term.Length, StringComparison.Ordinal))
                {
                    PreviewBox.Select(i, term.Length);
                    PreviewBox.SelectionBackColor = Hl;
                    PreviewBox.SelectionFont = _bold;   // widoczne tez pod Mono, ktore nie rysuje tla zaznaczenia
                }
            // Drops the last highlight selection and puts the caret at the start.
            PreviewBox.Select(0, 0);
        }

        /// <summary>
        /// Appends a localized "label: value" line only when the value is not empty.
        /// </summary>
        private static void Line(StringBuilder sb, string label, string v)
        {
            if (!string.IsNullOrEmpty(v)) sb.Append(Loc.T(label)).Append(": ").Append(v).Append('\n');
        }

        // --- akcje ---

        internal void OpenSel()
        {
            var h = Sel;
            if (h == null || _c.TryOpen(h.EntryId)) return;
            if (!string.IsNullOrEmpty(h.StorePath))
            {
                if (!File.Exists(h.StorePath)) { StatusLabel.Text = Loc.T("Plik PST nie istnieje: ") + h.StorePath; return; }
                _c.EnsureMounted(h.StorePath);
            }
            if (!_c.TryOpen(h.EntryId))
                StatusLabel.Text = Loc.T("Nie udało się otworzyć wiadomości (mogła zostać przeniesiona lub usunięta z pliku PST).");
        }

        private void Compose(string mode)
        {
            var ids = new List<string>();
            // Collects every selected row, so forward works on several messages; the reply buttons
            // are only enabled with one row.
            foreach (var it in SelRows()) ids.Add(((SearchHit)it.Tag).EntryId);
            if (ids.Count == 0) return;
            var err = _c.TryCompose(mode, ids);
            if (err != null) StatusLabel.Text = err;
        }

        private void Reveal()
        {
            var h = Sel;
            if (h == null) return;
            var err = _c.TryReveal(h.EntryId);
            // "~" = folder pokazany, ale wiadomosci nie dalo sie zaznaczyc.
            if (err != null) StatusLabel.Text = err.StartsWith("~") ? Loc.T(err.Substring(1)) : err;
        }

        private void ShowHeaders()
        {
            var h = Sel;
            if (h == null) return;
            var txt = _c.GetHeaders(h.EntryId);
            if (string.IsNullOrEmpty(txt)) { StatusLabel.Text = Loc.T("Ta wiadomość nie ma nagłówków internetowych."); return; }
            using (var d = new Form { Text = Loc.T("Nagłówki internetowe") + " - " + h.Subject, Size = new Size(760, 520), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, ShowInTaskbar = false })
            {
                var close = new Button { Text = Loc.T("Zamknij"), Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
                // RichTextBox jak w podgladzie: TextBox z poziomym paskiem zawiesza Mono na drugim watku UI.
                d.Controls.Add(new RichTextBox
                {
                    ReadOnly = true, WordWrap = false, DetectUrls = false, Dock = DockStyle.Fill,
                    Font = new Font(FontFamily.GenericMonospace, 9f), BackColor = Theme.W,
                    Text = txt.Replace("\r\n", "\n").Replace("\n", "\r\n")
                });
                // Added after the text box, so it docks first and takes the bottom edge while the
                // text box fills the rest; as CancelButton it also closes the dialog on Esc.
                d.Controls.Add(close);
                d.CancelButton = close;
                d.ActiveControl = close;
                d.ShowDialog(this);
            }
        }

        internal void ToggleRead()
        {
            var h = Sel;
            if (h == null) return;
            // The new state is based on the first selected row and applied to all: if that row is
            // unread (1), every selected message is marked read.
            bool unread = h.Unread != 1;
            ChangeState(m => m.UnRead = unread);
        }

        internal void ToggleFlag()
        {
            var h = Sel;
            if (h == null) return;
            // A marked flag (2) is cleared; no flag or a completed flag becomes marked.
            var f = h.Flag == 2 ? Outlook.OlFlagStatus.olNoFlag : Outlook.OlFlagStatus.olFlagMarked;
            ChangeState(m => m.FlagStatus = f);
        }

        internal void SetCategory(string name, bool add)
        {
            // Connect.ToggleCategory builds each message's new category string from its current
            // one, so other categories are kept.
            ChangeState(m => m.Categories = Connect.ToggleCategory(m.Categories, name, add));
        }

        /// <summary>
        /// Trims each name and compares without regard to case, so " Work" matches "work".
        /// </summary>
        private static bool HasCat(string cats, string name)
        {
            foreach (var c in (cats ?? "").Split(CatSep, StringSplitOptions.RemoveEmptyEntries))
                if (string.Equals(c.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Menu kategorii: lista z Outlooka plus te, ktore ma wiadomosc; zaznaczone = obecne.</summary>
        private void ShowCategories(ToolStripItem b)
        {
            var h = Sel;
            if (h == null) return;
            var names = new List<string>();
            // Outlook's list is taken first, dropping exact duplicates; then names that only the
            // message has are added when no listed name matches them ignoring case.
            foreach (var ci in _c.GetCategories()) if (!names.Contains(ci.Name)) names.Add(ci.Name);
            foreach (var c in (h.Categories ?? "").Split(CatSep, StringSplitOptions.RemoveEmptyEntries))
                if (!names.Exists(n => string.Equals(n, c.Trim(), StringComparison.OrdinalIgnoreCase))) names.Add(c.Trim());
            _catMenu.Items.Clear();
            foreach (var n in names)
            {
                var name = n;
                bool has = HasCat(h.Categories, name);
                var mi = new ToolStripMenuItem(name) { Checked = has };
                // The click sets the opposite of the state the first selected message had when the
                // menu was built, and applies it to all selected rows.
                mi.Click += (s, e) => SetCategory(name, !has);
                _catMenu.Items.Add(mi);
            }
            if (names.Count == 0) _catMenu.Items.Add(new ToolStripMenuItem(Loc.T("Brak kategorii w Outlooku.")) { Enabled = false });
            // Opens the menu just under the category button on the toolbar.
            _catMenu.Show(_bar, new Point(b.Bounds.Left, b.Bounds.Bottom));
        }

        /// <summary>Zmiana w Outlooku (zapis elementu), potem ten sam stan w indeksie i w wierszu.</summary>
        internal void ChangeState(Action<Outlook.MailItem> change)
        {
            var dbPath = AppConfig.Load().DbPath;
            foreach (var it in SelRows())
            {
                var h = (SearchHit)it.Tag;
                var st = _c.ChangeItem(h.EntryId, change);
                // Stops at the first failure; rows handled before it keep their changes.
                if (st.Error != null) { StatusLabel.Text = st.Error; break; }
                // A failed index write is logged and shown, but the row is still updated from the
                // Outlook state below.
                try { IndexDb.UpdateStateDirect(dbPath, h.Id, st.Unread ? 1 : 0, st.Categories, st.Flag, st.Importance, st.LastModTicks); }
                catch (Exception ex)
                {
                    Log.Write("Zapis stanu w indeksie: " + ex.Message);
                    StatusLabel.Text = Loc.T("Nie udało się zapisać zmiany w indeksie: ") + ex.Message;
                }
                h.Unread = st.Unread ? 1 : 0;
                h.Categories = st.Categories;
                h.Flag = st.Flag;
                h.Importance = st.Importance;
                Fill(it);
            }
            _shown = null;
            ShowPreview();
        }

        private void MountSel()
        {
            var h = Sel;
            if (h == null) return;
            // A missing store path fails File.Exists as well, so it gets the same message.
            if (!File.Exists(h.StorePath)) { StatusLabel.Text = Loc.T("Plik PST nie istnieje: ") + h.StorePath; return; }
            var err = _c.Mount(h.StorePath);
            StatusLabel.Text = err ?? Loc.T("Plik PST dołączony do profilu Outlooka: ") + h.StorePath;
        }

        // --- odswiezanie indeksu ---

        private void RefreshIndex()
        {
            if (_indexerProcess != null) return;
            // A null result means no process was started; the button and timer are then left
            // unchanged.
            _indexerProcess = _c.StartIndexerProcess("--run --default");
            if (_indexerProcess == null) return;
            _refresh.Enabled = false;
            StatusLabel.Text = Loc.T("Indeksowanie...");
            _poll.Start();
        }

        /// <summary>Co sekunde: postep z RunStatus; po zakonczeniu znaczenie kodu wyjscia i ponowne wyszukiwanie.</summary>
        private void Poll()
        {
            // Without a running refresh the timer has nothing to watch and stops itself.
            if (_indexerProcess == null) { _poll.Stop(); return; }
            if (!_indexerProcess.HasExited)
            {
                var s = RunStatus.Read();
                // Progress is shown only when the status file reports "running"; otherwise the
                // previous text stays.
                if (s != null && s.State == "running")
                    StatusLabel.Text = string.Format(Loc.T("Indeksowanie: plik {0} z {1} {2} - przejrzano {3}, nowych {4}"),
                        s.FilesDone, s.FilesTotal, Path.GetFileName(s.Current ?? ""), s.Scanned, s.Added);
                return;
            }
            _poll.Stop();
            int code = _indexerProcess.ExitCode;
            _indexerProcess.Dispose();
            _indexerProcess = null;
            _refresh.Enabled = true;
            // The status is cleared so that only what RunSearch writes is kept; the exit text is
            // then put in front. With an empty query RunSearch writes nothing and only the exit
            // text is left.
            StatusLabel.Text = "";
            RunSearch();
            StatusLabel.Text = (ExitText(code) + "  " + StatusLabel.Text).Trim();
        }

        /// <summary>
        /// Exit codes 0 to 4 have their own messages; any other code is shown as a number.
        /// </summary>
        private static string ExitText(int code)
        {
            switch (code)
            {
                case 0: return Loc.T("Indeksowanie zakończone.");
                case 1: return Loc.T("Indeksowanie przerwał błąd krytyczny (szczegóły w dzienniku).");
                case 2: return Loc.T("Indeksowanie przerwane (zatrzymane albo wstrzymane przez licencję).");
                case 3: return Loc.T("Indeksowanie zakończone, ale część plików pominięto z powodu błędów.");
                case 4: return Loc.T("Nie znaleziono domyślnego pliku PST.");
                default: return string.Format(Loc.T("Indekser zakończył się kodem {0}."), code);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Frees the timer, the category menu and the bold font, which this form created
            // itself.
            if (disposing) { _poll.Dispose(); _catMenu.Dispose(); _bold.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
