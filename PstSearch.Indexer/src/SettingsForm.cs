/*
 * Builds the settings window, which lists index sources, switches indexing per file, runs the
 * indexer and checks for and installs updates. The list merges profile stores, configured sources
 * and PST files found under configured folders, with counts read from the index database. Each
 * change to sources goes through AppConfig.Mutate and is followed by FillList. Indexing, update
 * checks and downloads run on background threads, which reach controls only through Ui.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PstSearch.Core;
using PstSearch.Core.Licensing;

namespace PstSearch.Indexer
{
    /// <summary>Okno ustawien: zrodla indeksu, indeksowanie z dziennikiem, jezyk, aktualizacje.</summary>
    internal sealed class SettingsForm : Form
    {
        // opcje przebiegu z wiersza polecen (--run)
        public bool AutoRun, RunForce, RunDefault;
        /// <summary>
        /// Null unless --only was given. It is passed as-is to IndexRunner.Only for the
        /// command-line run.
        /// </summary>
        public HashSet<string> RunOnly;
        /// <summary>
        /// Set from the run's return code on the UI thread when a run ends. It is 1 if Run threw,
        /// and keeps its default 0 when no run happened.
        /// </summary>
        public int ExitCode;

        readonly ListView _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        readonly Button _addFile = Btn(), _addDir = Btn(), _remove = Btn(), _start = Btn(), _reindex = Btn(), _stop = Btn(), _upd = Btn();
        readonly ToggleSwitch _on = new ToggleSwitch { Margin = new Padding(12, 6, 3, 3) };
        readonly Label _status = new Label { AutoSize = true, Margin = new Padding(3, 6, 3, 6) };
        readonly Label _updText = new Label { AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
        readonly TextBox _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Theme.W };
        readonly ProgressBar _bar = new ProgressBar { Width = 120, Visible = false, Margin = new Padding(3, 8, 3, 3) };
        readonly LangPicker _lang = new LangPicker(Loc.Lang) { Width = 170, Margin = new Padding(3, 5, 3, 3) };

        /// <summary>
        /// Non-null exactly while a run is in progress. It serves as the running flag for StartRun,
        /// SyncSelection, ShowCounts and FormClosing, and only the completion callback clears it.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>
        /// Kept after the run ends so ShowCounts can still show the last run's totals.
        /// </summary>
        IndexRunner _runner;
        /// <summary>
        /// _closeAfter closes the window when the current run ends. _quiet mutes the switch handler
        /// while SyncSelection sets the switch. _halted records whether the last run was cancelled
        /// or returned 2.
        /// </summary>
        bool _closeAfter, _quiet, _halted;
        UpdateInfo _avail;
        /// <summary>
        /// Holds the untranslated message key, so ApplyTexts can translate it again after a
        /// language change.
        /// </summary>
        string _updMsg = "";

        public SettingsForm()
        {
            Font = new Font("Segoe UI", 9f);
            BackColor = Theme.W; ForeColor = Theme.Text;
            Size = new Size(780, 580);
            MinimumSize = new Size(560, 420);
            StartPosition = FormStartPosition.CenterScreen;

            // Header texts stay empty here and are filled in ApplyTexts, so they follow the chosen
            // language.
            _list.Columns.Add("", 380); _list.Columns.Add("", 60, HorizontalAlignment.Right);
            _list.Columns.Add("", 150); _list.Columns.Add("", 150);
            // One column with six rows, filled in the order controls are added below. The list and
            // the log split the spare height 50/50, while the button rows, the status and the
            // bottom bar size to their content.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(8) };
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(_list);
            grid.Controls.Add(Flow(_addFile, _addDir, _remove, _on));
            grid.Controls.Add(Flow(_start, _reindex, _stop));
            grid.Controls.Add(_status);
            grid.Controls.Add(_log);
            grid.Controls.Add(Flow(_lang, _upd, _bar, _updText));
            Controls.Add(grid);

            _addFile.Click += (s, e) => AddFile();
            _addDir.Click += (s, e) => AddFolder();
            _remove.Click += (s, e) => RemoveSources();
            _list.SelectedIndexChanged += (s, e) => SyncSelection();
            _on.CheckedChanged += (s, e) =>
            {
                if (_quiet) return;
                // Applies to every selected file, excluding folders, even though the switch shows
                // the state of the first one only.
                var files = SelectedFiles();
                bool off = !_on.Checked;
                AppConfig.Mutate(c => { foreach (string p in files) { if (off) c.Off.Add(p); else c.Off.Remove(p); } });
                FillList();
            };
            _start.Click += (s, e) => StartRun(false, false, null);
            _reindex.Click += (s, e) =>
            {
                // Starts a forced run limited to the selected files. With only folders selected,
                // nothing starts.
                var only = new HashSet<string>(SelectedFiles(), StringComparer.OrdinalIgnoreCase);
                if (only.Count > 0) StartRun(true, false, only);
            };
            // Cancelling only asks the run to stop. The buttons reset when the worker's completion
            // callback runs.
            _stop.Click += (s, e) => { if (_cts != null) _cts.Cancel(); _stop.Enabled = false; };
            _lang.LanguageChosen += code =>
            {
                AppConfig.Mutate(c => c.Lang = code);
                Loc.Lang = code;
                ApplyTexts();
            };
            // One button with two roles: it downloads once an update with a file is known, and
            // otherwise checks for one.
            _upd.Click += (s, e) => { if (_avail != null && _avail.HasFile) Download(); else CheckUpdates(); };

            ApplyTexts();
            SetRunning(false);
            Shown += (s, e) =>
            {
                // A command-line run skips the update checks and closes the window when it
                // finishes.
                if (AutoRun) { _closeAfter = true; StartRun(RunForce, RunDefault, RunOnly); return; }
                Updater.CleanupTemp();
                var c = Updater.CachedAvailable();
                if (c != null) ShowAvailable(c);
                if (Updater.AutoCheckDue()) CheckUpdates();
            };
            // Zamkniecie w trakcie: najpierw przerwij przebieg, zamknij po jego koncu.
            FormClosing += (s, e) =>
            {
                if (_cts == null) return;
                // Keeps the window open. The completion callback calls Close again, and by then
                // _cts is null, so this handler lets the close through.
                _cts.Cancel(); _closeAfter = true; e.Cancel = true;
            };
        }

        static Button Btn() { return new Button { AutoSize = true, Margin = new Padding(3), Padding = new Padding(6, 1, 6, 1) }; }

        static FlowLayoutPanel Flow(params Control[] cs)
        {
            var f = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0) };
            f.Controls.AddRange(cs);
            return f;
        }

        /// <summary>
        /// Posts the action to the UI thread without waiting. The action is dropped when the window
        /// has no handle yet or is disposed, and any exception from BeginInvoke is swallowed.
        /// </summary>
        void Ui(Action a) { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch { } }

        void ApplyTexts()
        {
            Text = "PST Search – " + Loc.T("Ustawienia") + " " + AppInfo.Version;
            _list.Columns[0].Text = Loc.T("Plik PST / folder");
            _list.Columns[1].Text = Loc.T("Maile");
            _list.Columns[2].Text = Loc.T("Ostatnie indeksowanie");
            _list.Columns[3].Text = Loc.T("Stan");
            _addFile.Text = Loc.T("Dodaj plik...");
            _addDir.Text = Loc.T("Dodaj folder...");
            _remove.Text = Loc.T("Usuń źródło");
            _on.Text = Loc.T("Indeksuj ten plik");
            _start.Text = Loc.T("Indeksuj");
            _reindex.Text = Loc.T("Reindeksuj zaznaczone");
            _stop.Text = Loc.T("Zatrzymaj");
            // Re-shows the stored update message and rebuilds the counts and the list, whose marks
            // are translated strings too.
            ShowUpd(_updMsg);
            ShowCounts();
            FillList();
        }

        // ---------------- zrodla ----------------

        void FillList()
        {
            var cfg = AppConfig.Load();
            var stats = new Dictionary<string, KeyValuePair<long, long>>();
            try
            {
                // stats maps a normalized path to a pair: Key fills the count column, and Value is
                // the last indexing time in Unix seconds. A missing database or an error leaves
                // stats empty and those columns blank.
                if (File.Exists(cfg.DbPath))
                    using (var db = IndexDb.Open(cfg.DbPath, false)) stats = db.GetStoreStats();
            }
            catch (Exception ex) { Log.Write("Ustawienia: statystyki indeksu - " + ex.Message); }

            // Remembers the selection by path (the item Tag) and restores it on the rebuilt items.
            var sel = new HashSet<string>(SelectedPaths(), StringComparer.OrdinalIgnoreCase);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _list.BeginUpdate();
            _list.Items.Clear();
            Action<string, bool, bool> add = (path, isDefault, isSource) =>
            {
                string n = AppConfig.Norm(path);
                // seen drops repeated paths case-insensitively, so the first entry for a path
                // wins. Profile stores come first, then configured sources, then files found in
                // source folders.
                if (n.Length == 0 || !seen.Add(n)) return;
                bool dir = Directory.Exists(n);
                KeyValuePair<long, long> st;
                bool has = stats.TryGetValue(n, out st);
                var marks = new List<string>();
                if (dir) marks.Add(Loc.T("folder"));
                if (isDefault) marks.Add(Loc.T("domyślny"));
                if (cfg.IsArch(n)) marks.Add("ARCH");
                if (cfg.IsOff(n)) marks.Add(Loc.T("wyłączony"));
                if (!dir && !File.Exists(n)) marks.Add(Loc.T("brak pliku"));
                // Fills the path, count, local last-indexed time and marks columns. The time is
                // blank when there are no stats or the value is 0. Name "src" flags rows for
                // configured sources, which are the only rows RemoveSources can drop.
                var it = new ListViewItem(new[] {
                    n,
                    has ? st.Key.ToString() : "",
                    has && st.Value > 0 ? DateTimeOffset.FromUnixTimeSeconds(st.Value).LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "",
                    string.Join(", ", marks) }) { Tag = n, Name = isSource ? "src" : "" };
                if (cfg.IsOff(n)) it.ForeColor = Color.Gray;
                it.Selected = sel.Contains(n);
                _list.Items.Add(it);
            };
            // A profile store that is also a configured source is flagged as a source here,
            // because seen will skip its later entry.
            foreach (var p in ProfileStores.Read())
                add(p.Path, p.IsDefault, cfg.Sources.Exists(s => string.Equals(AppConfig.Norm(s), AppConfig.Norm(p.Path), StringComparison.OrdinalIgnoreCase)));
            foreach (string s in cfg.Sources)
            {
                add(s, false, true);
                if (Directory.Exists(s))
                {
                    string[] files = new string[0];
                    // An unreadable folder is still listed, just without the files under it.
                    try { files = Directory.GetFiles(s, "*.pst", SearchOption.AllDirectories); } catch { }
                    foreach (string f in files) add(f, false, false);
                }
            }
            _list.EndUpdate();
            SyncSelection();
        }

        List<string> SelectedPaths()
        {
            var l = new List<string>();
            foreach (ListViewItem it in _list.SelectedItems) l.Add((string)it.Tag);
            return l;
        }

        List<string> SelectedFiles()
        {
            var l = new List<string>();
            // A path that no longer exists counts as a file here, so a missing PST can still be
            // switched off or reindexed.
            foreach (string p in SelectedPaths()) if (!Directory.Exists(p)) l.Add(p);
            return l;
        }

        void SyncSelection()
        {
            var files = SelectedFiles();
            bool src = false;
            // Remove is enabled when at least one selected row is a configured source.
            foreach (ListViewItem it in _list.SelectedItems) if (it.Name == "src") src = true;
            _remove.Enabled = src;
            _on.Enabled = files.Count > 0;
            _quiet = true;
            // The switch mirrors only the first selected file. _quiet keeps this assignment from
            // writing back to the config.
            _on.Checked = files.Count > 0 && !AppConfig.Load().IsOff(files[0]);
            _quiet = false;
            _reindex.Enabled = _cts == null && files.Count > 0;
        }

        void AddSource(string path)
        {
            string n = AppConfig.Norm(path);
            AppConfig.Mutate(c =>
            {
                // The return leaves only the lambda, so a path already present after normalizing
                // is not added a second time.
                foreach (string s in c.Sources) if (string.Equals(AppConfig.Norm(s), n, StringComparison.OrdinalIgnoreCase)) return;
                c.Sources.Add(n);
            });
            FillList();
        }

        void AddFile()
        {
            // Adds each chosen file on its own, so the config is changed and the list rebuilt once
            // per file.
            using (var d = new OpenFileDialog { Filter = Loc.T("Pliki PST") + " (*.pst)|*.pst", Multiselect = true })
                if (d.ShowDialog(this) == DialogResult.OK) foreach (string f in d.FileNames) AddSource(f);
        }

        void AddFolder()
        {
            using (var d = new FolderBrowserDialog { Description = Loc.T("Folder z plikami PST") })
                if (d.ShowDialog(this) == DialogResult.OK) AddSource(d.SelectedPath);
        }

        void RemoveSources()
        {
            var sel = new HashSet<string>(SelectedPaths(), StringComparer.OrdinalIgnoreCase);
            // Matches configured entries by their normalized form against the selected tags.
            AppConfig.Mutate(c => c.Sources.RemoveAll(s => sel.Contains(AppConfig.Norm(s))));
            FillList();
        }

        // ---------------- indeksowanie ----------------

        void SetRunning(bool on)
        {
            _start.Enabled = !on;
            _stop.Enabled = on;
            // Reindex needs an idle runner and at least one selected file.
            _reindex.Enabled = !on && SelectedFiles().Count > 0;
        }

        void ShowCounts()
        {
            var r = _runner;
            if (r == null) { _status.Text = ""; return; }
            // Picks the heading: running while _cts is set, then interrupted or finished depending
            // on _halted.
            string head = Loc.T(_cts != null ? "Indeksowanie..." : _halted ? "Przerwano." : "Zakończono.");
            _status.Text = head + " " + string.Format(Loc.T("Przejrzano: {0}, nowych: {1}, pominięto: {2}, błędów: {3}, usunięto: {4}"),
                r.Scanned, r.Added, r.Skipped, r.Errors, r.Removed);
        }

        void StartRun(bool force, bool defaultOnly, HashSet<string> only)
        {
            // Ignores a second start while a run is active.
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            _log.Clear();
            // Loads a fresh config for each run. Each log line from the runner is passed to the UI
            // thread, translated, appended, and followed by a refresh of the counters.
            _runner = new IndexRunner(AppConfig.Load(), m => Ui(() => { _log.AppendText(Loc.TLog(m) + Environment.NewLine); ShowCounts(); }), ct)
            { Force = force, DefaultOnly = defaultOnly, Only = only };
            // The worker captures the locals r and ct, so it never reads fields that the UI thread
            // resets.
            IndexRunner r = _runner;
            SetRunning(true);
            ShowCounts();
            var th = new Thread(() =>
            {
                // Stays 1 if anything throws before Run returns.
                int rc = 1;
                try
                {
                    // bramka licencji ma ocenic zapisany stan
                    LicenseService.Instance.WaitReady(5000);
                    rc = r.Run();
                }
                catch (Exception ex) { Log.Write("Indekser: " + ex.Message); }
                Ui(() =>
                {
                    ExitCode = rc;
                    // A cancelled run counts as halted even when Run returned another code.
                    _halted = rc == 2 || ct.IsCancellationRequested;
                    // Clearing _cts ends the running state. It must happen before Close, so
                    // FormClosing lets the window close.
                    _cts = null;
                    SetRunning(false);
                    ShowCounts();
                    FillList();
                    if (_closeAfter) Close();
                });
            }) { IsBackground = true };
            // The apartment state must be set before Start. IsBackground lets the process exit
            // without waiting for the thread.
            th.SetApartmentState(ApartmentState.STA);
            th.Start();
        }

        // ---------------- aktualizacje ----------------

        void ShowUpd(string msg)
        {
            _updMsg = msg;
            _upd.Text = Loc.T(_avail != null && _avail.HasFile ? "Pobierz i zainstaluj" : "Sprawdź aktualizacje");
            // msg is a key that is translated here and formatted with the available version as
            // {0}. An empty key clears the label.
            _updText.Text = msg.Length == 0 ? "" : string.Format(Loc.T(msg), _avail != null ? _avail.Version : "");
        }

        void ShowAvailable(UpdateInfo ui) { _avail = ui; ShowUpd("Dostępna nowa wersja: {0}"); }

        void CheckUpdates()
        {
            _upd.Enabled = false;
            ShowUpd("Sprawdzanie aktualizacji...");
            new Thread(() =>
            {
                UpdateInfo info;
                UpdateResult res = Updater.Check(out info);
                Ui(() =>
                {
                    _upd.Enabled = true;
                    // Any result other than Available or UpToDate is shown as a failed check.
                    if (res == UpdateResult.Available) ShowAvailable(info);
                    else ShowUpd(res == UpdateResult.UpToDate ? "Masz najnowszą wersję." : "Nie udało się sprawdzić aktualizacji.");
                });
            }) { IsBackground = true }.Start();
        }

        void Download()
        {
            UpdateInfo info = _avail;
            _upd.Enabled = false; _bar.Value = 0; _bar.Visible = true;
            ShowUpd("Pobieranie {0}...");
            new Thread(() =>
            {
                string err; bool corrupt;
                // Maps progress to 0..100 with integer math: done 512 of total 2048 gives 25. A
                // total of 0 shows 0.
                string path = Updater.Download(info, (done, total) =>
                    Ui(() => _bar.Value = (int)Math.Max(0, Math.Min(100, total > 0 ? done * 100 / total : 0))),
                    CancellationToken.None, out err, out corrupt);
                Ui(() =>
                {
                    _bar.Visible = false; _upd.Enabled = true;
                    if (path == null) { ShowUpd("Nie udało się pobrać aktualizacji."); return; }
                    // On success, starts the downloaded file and closes the window. If the start
                    // fails, the error is logged and shown instead.
                    try { Process.Start(path); Close(); }
                    catch (Exception ex) { Log.Write("Aktualizacje: instalator - " + ex.Message); ShowUpd("Nie udało się uruchomić instalatora."); }
                });
            }) { IsBackground = true }.Start();
        }
    }
}
