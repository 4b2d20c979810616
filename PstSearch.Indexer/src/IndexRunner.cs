/*
 * Indexes Outlook PST files into IndexDb, one MailRecord per mail item, reading everything through
 * the Outlook object model over MAPI. Run holds a session-wide mutex and RunCore opens the
 * database and an Outlook Application, then gathers target paths. For each file, IndexPst skips it
 * if its stored size signature is within tolerance, mounts it if it is not in the profile, and
 * walks IndexFolder, IndexItems, IndexOne and IndexAttachments. After a clean pass it purges
 * vanished entries and stores a new signature. State shared between methods: _db, the replaceable
 * _app/_ns pair, the per-file _seen set of EntryIDs, the run-wide counters and the _pending commit
 * count. Progress reaches RunStatus through PushStatus once RunCore has set _owner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using PstSearch.Core;
using PstSearch.Core.Licensing;
using Microsoft.Office.Interop.Outlook;

namespace PstSearch.Indexer
{
    /// <summary>
    /// Przeglada PST-y przez Outlooka (MAPI) i wypelnia indeks.
    /// </summary>
    internal sealed class IndexRunner
    {
        // Wlasciwosci MAPI (wszystko czytane przez PropertyAccessor).
        private const string PR_HEADERS = "http://schemas.microsoft.com/mapi/proptag/0x007D001F";
        private const string PR_SENDER_SMTP = "http://schemas.microsoft.com/mapi/proptag/0x5D01001F";
        private const string PR_SENT_REP_SMTP = "http://schemas.microsoft.com/mapi/proptag/0x5D02001F";
        /// <summary>
        /// Read in IndexFolder as an int; a value of 2 marks a folder whose items are neither
        /// indexed nor descended into.
        /// </summary>
        private const string PR_FOLDER_TYPE = "http://schemas.microsoft.com/mapi/proptag/0x36010003";

        /// <summary>
        /// IndexOne cuts the body, after any HTML fallback, to at most this many characters.
        /// </summary>
        private const int MaxBodyChars = 1000000;
        /// <summary>
        /// Also the budget IndexAttachments hands to TextExtractor.Extract, which shrinks as text
        /// accumulates; no further attachment is opened once the collected text reaches it.
        /// </summary>
        private const int MaxAttachChars = 4000000; // laczna tresc zalacznikow na mail
        /// <summary>
        /// IndexItems commits and begins a new transaction after this many processed rows, counted
        /// in _pending across all folders of one file.
        /// </summary>
        private const int CommitEvery = 100;

        private readonly AppConfig _cfg;
        private readonly Action<string> _log;
        private readonly CancellationToken _ct;

        /// <summary>
        /// Opened in RunCore and disposed in its finally block; every other method assumes it is
        /// open.
        /// </summary>
        private IndexDb _db;
        /// <summary>
        /// Replaced together with _ns by Reconnect after the connection is lost; the old objects
        /// are released first.
        /// </summary>
        private Application _app;
        private NameSpace _ns;
        /// <summary>
        /// Rows handled since the last commit; IndexPst resets it after the file's final commit.
        /// </summary>
        private int _pending;
        /// <summary>
        /// Attachments are saved here under random names before text extraction; RunCore deletes
        /// the whole directory at the end.
        /// </summary>
        private string _tempDir;

        /// <summary>
        /// When set, IndexPst never skips a file by its signature, so every file is read in full;
        /// already indexed mails with an unchanged modification time are still skipped per item.
        /// </summary>
        public bool Force = false;
        // Wybrane pliki (znormalizowane sciezki, AppConfig.Norm) albo null - wszystkie.
        public HashSet<string> Only = null;
        /// <summary>
        /// CollectTargets then keeps only the default file; if none qualifies it sets _noDefault,
        /// and RunCore returns 4.
        /// </summary>
        public bool DefaultOnly = false;
        private bool _noDefault = false;
        /// <summary>
        /// Run-wide totals: Scanned counts every table row, including rows without an EntryID and
        /// non-mail classes; Errors also feeds the 30-message log cap in IndexItems.
        /// </summary>
        public int Scanned, Added, Skipped, Errors, Removed, UnchangedFiles;
        /// <summary>
        /// Incremented when a file is started, not when it finishes.
        /// </summary>
        private int _filesDone;

        /// <summary>Zapis stanu na dysk co najwyzej co ~0,7 s, chyba ze wymuszony.</summary>
        private void PushStatus(bool force)
        {
            // _owner is false until RunCore starts, so a process that failed to get the mutex logs
            // its message without overwriting the running indexer's status file.
            if (!_owner) return;
            long now = Environment.TickCount;
            // Throttle example: last write at tick 1000 and now 1500 gives 500 < 700, so nothing
            // is written unless forced.
            if (!force && Math.Abs(now - _lastPush) < 700) return;
            _lastPush = now;
            _st.Scanned = Scanned; _st.Added = Added; _st.Skipped = Skipped;
            _st.Errors = Errors; _st.Removed = Removed; _st.UnchangedFiles = UnchangedFiles;
            _st.FilesDone = _filesDone;
            RunStatus.Write(_st);
        }
        // Klucze przejrzanych w biezacym PST-cie - posprzatanie usuwa te, ktorych mail juz nie ma.
        private HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Normalized path of the Outlook default store; it stays empty when that store has no file
        /// path or cannot be read.
        /// </summary>
        private string _defaultPath = "";
        /// <summary>
        /// Fallback from ProfileStores.GuessDefault, used only when the default store is not a .pst
        /// file.
        /// </summary>
        private string _guessDefault = "";
        /// <summary>
        /// _licPaused makes RunCore return 2; _owner enables status writes.
        /// </summary>
        private long _lastPush; private bool _licPaused, _owner;
        /// <summary>
        /// The process id goes into every status snapshot.
        /// </summary>
        private readonly RunStatusInfo _st = new RunStatusInfo { Pid = Process.GetCurrentProcess().Id };

        public IndexRunner(AppConfig cfg, Action<string> log, CancellationToken ct)
        {
            _cfg = cfg;
            // A null log becomes a no-op, so _log can always be called.
            Action<string> inner = log ?? (_ => { });
            // Every log line is translated into _st.Last and forces a status write, so the status
            // file always shows the latest message.
            _log = m => { _st.Last = Loc.TLog(m); inner(m); PushStatus(true); };
            _ct = ct;
        }

        public int Run()
        {
            // Tylko jeden indekser naraz - mutex systemowy.
            bool own;
            // initiallyOwned is requested; own comes back false when another holder in the same
            // session already has the name.
            using (Mutex mx = new Mutex(true, @"Local\PstSearchIndexerRun", out own))
            {
                // Same return code as a cancelled run.
                if (!own) { _log("Indeksowanie juz trwa w innym oknie/procesie - przerywam."); return 2; }
                try { return RunCore(); }
                finally { try { mx.ReleaseMutex(); } catch { } }
            }
        }

        /// <returns>0 - bez bledow; 1 - blad krytyczny; 2 - przerwano; 3 - czesc plikow pominieta z bledem; 4 - nie znaleziono domyslnego pliku PST (w trybie „tylko default")</returns>
        private int RunCore()
        {
            // Checked before this run creates its Application, so the finally block quits Outlook
            // only when this run started it.
            bool outlookWasRunning = Process.GetProcessesByName("OUTLOOK").Length > 0;
            _tempDir = Path.Combine(Path.GetTempPath(), "PstSearch");
            try { Directory.CreateDirectory(_tempDir); } catch { }
            var sw = Stopwatch.StartNew();
            int rc = 0;
            try
            {
                // From here on PushStatus actually writes.
                _owner = true; _st.Started = DateTime.Now; _st.State = "running";
                _log("Start indeksowania. Baza: " + _cfg.DbPath);
                // The database is opened once for the whole run and shared by all files.
                _db = IndexDb.Open(_cfg.DbPath, true);

                _app = new Application();
                _ns = _app.GetNamespace("MAPI");

                var targets = CollectTargets();
                _st.FilesTotal = targets.Count;
                _log("Plikow PST do sprawdzenia: " + targets.Count);

                foreach (string path in targets)
                {
                    // Cancellation is only honoured between files here; deeper levels check it
                    // between folders and rows.
                    if (_ct.IsCancellationRequested) break;
                    string why;
                    // Licencja - trial wyczerpany / licencja wygasla: nie rozpoczynaj kolejnego pliku.
                    if (!LicenseService.Instance.AllowSearch(out why))
                    {
                        // Checked before each file, so a file already being indexed finishes; a
                        // pause leads to return code 2.
                        _licPaused = true;
                        _log(Loc.Lang == "pl"
                            ? "Licencja: indeksowanie wstrzymane (stan: " + LicenseService.Instance.State + "). Aktywuj licencje, aby kontynuowac."
                            : "License: indexing paused (state: " + LicenseService.Instance.State + "). Activate a license to continue.");
                        break;
                    }
                    // _st.Folder is cleared so the status does not show a folder from the previous
                    // file.
                    _st.Current = path; _st.Folder = ""; _filesDone++;
                    PushStatus(true);
                    // Reconnect attempts per file: restarts++ < 2 is true for 0 and 1, so a third
                    // fatal error on the same file is rethrown.
                    int restarts = 0;
                    while (true)
                    {
                        try { IndexPst(path); break; }
                        catch (COMException cex)
                        {
                            _log("BLAD COM przy " + path + ": " + cex.Message);
                            if (IsFatal(cex))
                            {
                                if (restarts++ < 2 && !_ct.IsCancellationRequested)
                                {
                                    _log("Outlook nie odpowiada - czekam do 90 s na ponowne polaczenie...");
                                    // continue restarts IndexPst for the same file from its
                                    // beginning with the new Outlook objects.
                                    if (Reconnect()) { _log("Polaczono ponownie z Outlookiem - powtarzam plik: " + path); continue; }
                                }
                                // A lost connection that cannot be restored ends the run in the
                                // outer catch with code 1.
                                throw;
                            }
                            // A non-fatal COM error costs this one file and counts as one error;
                            // the loop moves to the next file.
                            Errors++; break;
                        }
                        catch (System.Exception ex) { _log("BLAD przy " + path + ": " + ex.Message); Errors++; break; }
                    }
                }
                // hh:mm:ss shows only the hours, minutes and seconds components of the elapsed
                // time.
                _log(string.Format("{0}. Przejrzano: {1}, nowych: {2}, pominieto: {3}, usunieto z indeksu: {4}, niezmienionych plikow PST: {5}, bledow: {6}, czas: {7:hh\\:mm\\:ss}",
                    _ct.IsCancellationRequested ? "PRZERWANO" : "Koniec", Scanned, Added, Skipped, Removed, UnchangedFiles, Errors, sw.Elapsed));
                // The later assignments take precedence, so a stop or the licence pause (2) overrides
                // the missing default (4), which overrides partial errors (3).
                if (Errors > 0) rc = 3;                    // czesc plikow pominieta z bledem
                if (_noDefault) rc = 4;                    // tryb „tylko domyslny" bez trafienia
                if (_licPaused || _ct.IsCancellationRequested) rc = 2;   // przerwane albo wstrzymane przez licencje
                // The catch below also marks the state done; its _log call then forces the write.
                _st.State = "done"; _st.Current = ""; PushStatus(true);
            }
            catch (System.Exception ex) { _st.State = "done"; _log("BLAD KRYTYCZNY: " + ex.Message); rc = 1; }
            finally
            {
                // Each cleanup step has its own try, so a failure in one does not skip the others.
                try { if (_db != null) _db.Dispose(); } catch { }
                // An Outlook instance that was already open is left running.
                try { if (_app != null && !outlookWasRunning) _app.Quit(); } catch { }
                Rel(_ns); Rel(_app);
                try { if (Directory.Exists(_tempDir)) Directory.Delete(_tempDir, true); } catch { }
            }
            return rc;
        }

        /// <summary>
        /// Czeka (do ~90 s), az Outlook znow ruszy, i ustawia nowa instancje.
        /// Gdy Outlook zostanie zamkniety w trakcie pracy, bez tego pozostale
        /// pliki konczylyby sie bledem COM.
        /// </summary>
        private bool Reconnect()
        {
            // 9 prob co 10 s (~90 s)
            for (int i = 0; i < 9; i++)
            {
                // Checked before each 10 s wait; a cancelled run gives up at once and the caller
                // rethrows.
                if (_ct.IsCancellationRequested) return false;
                Thread.Sleep(10000);
                // With no OUTLOOK process there is nothing to attach to, so the round just passes.
                if (Process.GetProcessesByName("OUTLOOK").Length == 0) continue;
                try
                {
                    // Releases the dead objects before creating new ones in their place.
                    Rel(_ns); Rel(_app);
                    _app = new Application();
                    _ns = _app.GetNamespace("MAPI");
                    // The property read forces a real call; if it throws, the catch keeps waiting,
                    // so true is returned only once Outlook answers.
                    int c = _ns.Stores.Count; // sprawdz czy sie dodzwoni
                    return true;
                }
                catch { /* Outlook wystartowal, ale jeszcze nie odpowiada - czekaj dalej */ }
            }
            return false;
        }

        /// <summary>
        /// Bledy oznaczajace utrate polaczenia z Outlookiem:
        /// 0x800706BA, 0x800706BE, 0x800706BF (RPC) oraz 0x80010108 (RPC_E_DISCONNECTED).
        /// </summary>
        private static bool IsFatal(COMException ex)
        {
            // ErrorCode is a signed HRESULT; casting to uint lets it match the hex constants, e.g.
            // -2147481926 becomes 0x800706BA.
            uint c = (uint)ex.ErrorCode;
            return c == 0x800706BA || c == 0x800706BE || c == 0x800706BF || c == 0x80010108;
        }

        /// <summary>
        /// Zbiera sciezki do indeksowania: z konfiguracji + automatycznie wszystkie PST
        /// podpiete w profilu Outlooka. Dodatkowo zapamietuje, ktory z nich jest domyslny.
        /// </summary>
        private List<string> CollectTargets()
        {
            // Paths are deduplicated case-insensitively after GetFullPath; list keeps first-seen
            // order, configured sources before profile stores.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            Action<string> add = p =>
            {
                // A path that GetFullPath rejects is dropped silently.
                try { string f = Path.GetFullPath(p); if (set.Add(f)) list.Add(f); } catch { }
            };
            foreach (string s in _cfg.Sources)
            {
                // A file source is taken whatever its extension; only directory scans filter on
                // *.pst.
                if (File.Exists(s)) add(s);
                else if (Directory.Exists(s))
                    foreach (string f in EnumeratePst(s)) add(f);
                else _log("Zrodlo nie istnieje (pomijam): " + s);
            }

            // Any failure while reading the default store leaves def empty, and then no store is
            // marked default by path.
            string def = "";
            try
            {
                Store st = _ns.DefaultStore;
                if (st != null) { try { def = AppConfig.Norm(st.FilePath ?? ""); } catch { } Rel(st); }
            }
            catch { }
            _defaultPath = def;
            var live = new List<ProfileStores.Item>();
            // Each profile store with a .pst path is added as a target and recorded, with its
            // default flag, in the snapshot written below.
            foreach (Store st in _ns.Stores)
            {
                try
                {
                    string f = st.FilePath;
                    if (!string.IsNullOrEmpty(f) && f.EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
                    {
                        add(f);
                        live.Add(new ProfileStores.Item { Path = f, IsDefault = string.Equals(AppConfig.Norm(f), def, StringComparison.OrdinalIgnoreCase) });
                    }
                }
                catch { } finally { Rel(st); }
            }
            // zapamietujemy, co teraz podpiete
            ProfileStores.Write(live);
            // The guess is made from the complete list, before disabled and unselected files are
            // removed.
            _guessDefault = ProfileStores.GuessDefault(list) ?? "";

            // pliki wylaczone z indeksowania w konfiguracji
            int offN = 0;
            var keep = new List<string>();
            // Files marked off in the configuration are removed before the Only and DefaultOnly
            // filters apply.
            foreach (string p in list) { if (_cfg.IsOff(p)) offN++; else keep.Add(p); }
            if (offN > 0) _log("Pliki wylaczone z indeksowania (pomijam): " + offN);
            list = keep;

            // reindeks wybranych plikow - tylko te z przekazanej listy
            if (Only != null)
            {
                // Only holds normalized paths, so each candidate is compared through
                // AppConfig.Norm.
                var only = new List<string>();
                foreach (string p in list)
                    if (Only.Contains(AppConfig.Norm(p))) only.Add(p);
                _log("Reindeks wybranych plikow: " + only.Count + " z " + list.Count);
                list = only;
            }
            // Applied after Only, so both filters can narrow the same list.
            if (DefaultOnly)
            {
                var only = new List<string>();
                foreach (string p in list) if (IsDefaultFile(p)) only.Add(p);
                // An empty result with DefaultOnly leads to return code 4 even though nothing
                // failed.
                if (only.Count == 0) { _noDefault = true; _log("Nie znaleziono domyslnego pliku PST (do ktorego wpada poczta) - nic do odswiezenia."); }
                else _log("Odswiezenie maili: tylko plik domyslny (" + only[0] + ").");
                list = only;
            }
            return list;
        }

        private static IEnumerable<string> EnumeratePst(string root)
        {
            // Iterative depth-first walk with an explicit stack; a directory whose listing throws
            // yields no files and no subdirectories.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string d = stack.Pop();
                string[] files = new string[0], dirs = new string[0];
                try { files = Directory.GetFiles(d, "*.pst"); } catch { }
                try { dirs = Directory.GetDirectories(d); } catch { }
                // Lazy: files are yielded while the walk goes on, those of a directory before any
                // of its subdirectories.
                foreach (string f in files) yield return f;
                foreach (string sub in dirs) stack.Push(sub);
            }
        }

        /// <summary>
        /// Returns the first profile store whose full file path equals path, which is already a
        /// full path; the returned store is not released and its caller owns it.
        /// </summary>
        private Store FindStore(string path)
        {
            foreach (Store st in _ns.Stores)
            {
                try
                {
                    string f = st.FilePath;
                    // A store whose FilePath throws is treated as a non-match.
                    if (!string.IsNullOrEmpty(f) && string.Equals(Path.GetFullPath(f), path, StringComparison.OrdinalIgnoreCase))
                        return st;
                }
                catch { }
                // Each non-matching store is released before the next is fetched.
                Rel(st);
            }
            return null;
        }

        /// <summary>
        /// Czy to plik PST, do ktorego trafia poczta: plik domyslnej skrzynki Outlooka,
        /// a gdy domyslna skrzynka nie jest plikiem PST - plik wskazany przez ProfileStores.GuessDefault.
        /// </summary>
        private bool IsDefaultFile(string path)
        {
            // When the default store is itself a .pst, only it counts; when it is not, e.g. when
            // _defaultPath is empty, the guessed file counts instead.
            string n = AppConfig.Norm(path);
            return string.Equals(n, _defaultPath, StringComparison.OrdinalIgnoreCase)
                || (!_defaultPath.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(n, _guessDefault, StringComparison.OrdinalIgnoreCase));
        }

        private void IndexPst(string path)
        {
            // Size and time stay 0 if the file cannot be read, and size 0 disables both the
            // unchanged check and the signature write.
            long sz = 0, mt = 0;
            try { var fi = new FileInfo(path); sz = fi.Length; mt = fi.LastWriteTimeUtc.Ticks; } catch { }

            // The default file is never ARCH and never skipped, because it receives new mail.
            bool isDefault = IsDefaultFile(path);
            bool isArch = !isDefault && _cfg.IsArch(path);
            // prog zmiany rozmiaru: osobny dla plikow ARCH i dla pozostalych
            int tol = isArch ? _cfg.ArchToleranceKB : _cfg.PstToleranceKB;
            // Tolerance in KB becomes bytes and a negative value is clamped to 0; e.g. tol 512
            // allows a size difference of up to 524288 bytes.
            if (!Force && !isDefault && sz > 0 && _db.StoreUnchangedTol(path, sz, Math.Max(0, tol) * 1024L))
            {
                UnchangedFiles++;
                return; // nie zmienil sie - pomijamy
            }

            _log("=== " + path + (isDefault ? "  [plik domyslny - zawsze sprawdzany]"
                                   : (isArch ? "  [ARCH]" : "")));
            // These lines only log the reason for the scan, so a failure while building them is
            // ignored.
            try {
                long prevSize = 0, prevTicks = 0;
                if (Force) { _log("    (reindeks - bez pomijania plikow)"); }
                else if (_db.GetStoreSignature(path, out prevSize, out prevTicks))
                    _log("    (plik zmieniony od ostatniego razu: rozmiar " + prevSize + " -> " + sz + " B, roznica "
                         + ((sz - prevSize) / 1024L) + " KB, prog " + tol + " KB" + (isArch ? ", plik ARCH" : "") + ")");
                else _log("    (brak zapisanego stanu pliku - poprzednie przejrzenie nie zostalo ukonczone)");
            } catch { }

            bool mounted = false;
            bool clean = false;
            string key = null;
            // The file is matched against stores already in the profile before any mount is tried.
            Store store = FindStore(path);
            if (store == null)
            {
                _log("    podpinam plik do Outlooka (tymczasowo)...");
                // Files not in the profile are mounted as Unicode PST, then searched for again. If
                // the second lookup also fails, the file counts as one error, and the store the mount
                // added (a StoreID not seen before it) is removed again.
                var before = new HashSet<string>(StringComparer.Ordinal);
                // Snapshot of the existing StoreIDs, so a store added by the mount can be told
                // apart if the path lookup still fails.
                foreach (Store st in _ns.Stores) { before.Add(SafeStr(delegate { return st.StoreID; })); Rel(st); }
                // Mounted as a Unicode PST; mounted makes sure the finally block below removes the
                // file from the profile again.
                _ns.AddStoreEx(path, OlStoreType.olStoreUnicode);
                mounted = true;
                store = FindStore(path);
                if (store == null)
                    foreach (Store st in _ns.Stores)
                    {
                        string id = SafeStr(delegate { return st.StoreID; });
                        if (id.Length > 0 && !before.Contains(id))
                        {
                            try { _ns.RemoveStore(st.GetRootFolder()); _log("    odpieto plik od Outlooka."); }
                            catch (System.Exception ex) { _log("    nie udalo sie odpiac pliku: " + ex.Message); }
                        }
                        Rel(st);
                    }
            }
            // Reached only when neither lookup found the store; the file counts as one error and
            // nothing is indexed.
            if (store == null) { _log("    nie udalo sie podpiac pliku."); Errors++; return; }

            Folder root = null;
            try
            {
                // The root folder is both the start of the folder walk and the source of the file
                // key.
                root = (Folder)store.GetRootFolder();
                // klucz pliku: pierwsze 40 znakow EntryID folderu glownego
                string rootEntryId = root.EntryID;
                // Key example: an EntryID of 48 characters gives its first 40; a shorter one is
                // used whole, and a null one becomes "".
                if (rootEntryId != null && rootEntryId.Length >= 40) key = rootEntryId.Substring(0, 40);
                else key = rootEntryId ?? "";
                // Records key, path and display name; the key links stored entries, the signature
                // and the purge to this file.
                _db.SetStore(key, path, SafeStr(delegate { return store.DisplayName; }));
                // Przed przejrzeniem kasujemy stan pliku - jesli indeksowanie zostanie przerwane
                // (np. wywalenie Outlooka), plik bedzie uznany za zmieniony i przejrzy sie w calosci.
                _db.ClearStoreSignature(key);
                int addedBefore = Added, errBefore = Errors;
                // Fresh per file, so PurgeMissing compares only against EntryIDs seen in this
                // file.
                _seen = new HashSet<string>(StringComparer.Ordinal);
                // One transaction wraps the walk; IndexItems commits and begins again every
                // CommitEvery rows inside it.
                _db.Begin();
                IndexFolder(root, key);
                _db.Commit();
                _pending = 0;
                _log("    nowych w tym pliku: " + (Added - addedBefore));
                // kontrola: liczba wiadomosci w pliku a w indeksie
                try { _log("    kontrola liczby maili: w pliku (Outlook) " + _seen.Count + ", w indeksie " + _db.GetEntryIds(key).Count); } catch { }
                // Clean means not cancelled and no new error in this file; an incomplete pass must
                // not purge entries or save a signature.
                clean = !_ct.IsCancellationRequested && Errors == errBefore;
                if (clean) PurgeMissing(key);
                else _log("    plik przejrzany niecalkowicie - indeks tego pliku nie jest porzadkowany.");
            }
            finally
            {
                // Also reached when the walk throws; any failure of this commit is ignored.
                try { _db.Commit(); } catch { }
                // Only a file this run mounted itself is removed from the profile, also when its root
                // folder could not be read above. Files the user had already attached stay attached.
                if (mounted)
                {
                    // The root is fetched here if the try block failed before reading it, so that
                    // RemoveStore can still be called.
                    try { if (root == null) root = (Folder)store.GetRootFolder(); _ns.RemoveStore(root); _log("    odpieto plik od Outlooka."); }
                    catch (System.Exception ex) { _log("    nie udalo sie odpiac pliku: " + ex.Message); }
                }
                Rel(root); Rel(store);
                // Clears the EntryID set so it is not kept until the next file.
                _seen = new HashSet<string>(StringComparer.Ordinal);
            }

            // stan pliku zapisujemy dopiero po kompletnym przejrzeniu; po odpieciu
            // czekamy, az plik przestanie sie zmieniac.
            if (clean && key != null && sz > 0)
            {
                // After removal of a mounted file, its size and time are read again until they
                // settle, and those values are stored.
                if (mounted) WaitFileStable(path, ref sz, ref mt);
                try { _db.SetStoreSignature(key, sz, mt); }
                catch (System.Exception ex) { _log("    nie zapisano stanu pliku: " + ex.Message); }
                // po pelnym przejrzeniu plik nie-domyslny dostaje znacznik ARCH
                string np = AppConfig.Norm(path);
                // A fully scanned non-default file is marked ARCH both in the saved configuration
                // and in _cfg, unless it is already ARCH or listed in NoArch; later runs then
                // compare it with ArchToleranceKB.
                if (!isDefault && !_cfg.Arch.Contains(np) && !_cfg.NoArch.Contains(np))
                {
                    try
                    {
                        AppConfig.Mutate(c => c.Arch.Add(np));
                        _cfg.Arch.Add(np);
                        _log("    oznaczono jako ARCH (kolejne sprawdzanie dopiero po zmianie rozmiaru o ponad "
                             + _cfg.ArchToleranceKB + " KB).");
                    }
                    catch (System.Exception ex) { _log("    nie zapisano znacznika ARCH: " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// Odczekuje (do 12 prob co 1,5 s), az rozmiar i data zapisu PST przestana sie zmieniac -
        /// inaczej przy nastepnym uruchomieniu stan nie zgodzi sie i caly plik przejrzy sie ponownie.
        /// </summary>
        private void WaitFileStable(string path, ref long sz, ref long mt)
        {
            // Starting at -1 means the first read never matches, so at least two reads happen.
            long prevSz = -1, prevT = -1;
            for (int i = 0; i < 12; i++)
            {
                try { var fi = new FileInfo(path); sz = fi.Length; mt = fi.LastWriteTimeUtc.Ticks; }
                catch { break; }
                // Two consecutive equal readings count as stable; up to 12 reads with 1.5 s pauses
                // bound the wait at about 18 s, with the last values kept.
                if (sz == prevSz && mt == prevT) return;
                prevSz = sz; prevT = mt;
                try { System.Threading.Thread.Sleep(1500); } catch { }
            }
        }

        /// <summary>
        /// Usuwa z indeksu maile, ktore przestaly istniec w pliku (skasowane / przeniesione poza zakres).
        /// </summary>
        private void PurgeMissing(string key)
        {
            // Every EntryID the index holds under this file key.
            var fromDb = _db.GetEntryIds(key);
            if (fromDb.Count == 0) return;

            // Zabezpieczenie: gdy w pliku nie znaleziono zadnych maili, nie czyscimy indeksu.
            if (_seen.Count == 0)
            {
                _log("    UWAGA: w pliku nie znaleziono zadnych maili, a w indeksie jest ich "
                     + fromDb.Count + " - nie czyszcze indeksu tego pliku.");
                return;
            }

            // Entries the walk did not see in this pass; unchanged mails were added to _seen, so
            // they stay.
            var toRemove = new List<string>();
            foreach (string eid in fromDb)
                if (!_seen.Contains(eid)) toRemove.Add(eid);
            if (toRemove.Count == 0) return;

            _db.Begin();
            int n = 0;
            foreach (string eid in toRemove)
            {
                // Cancellation can stop midway; n counts only the deletes actually made.
                if (_ct.IsCancellationRequested) break;
                _db.Delete(eid);
                // Example: 1200 deletes give commits after 500 and 1000, and the last 200 are
                // committed after the loop.
                if (++n % 500 == 0) { _db.Commit(); _db.Begin(); } // bez jednej dlugiej transakcji
            }
            _db.Commit();
            Removed += n;
            _log(string.Format("    usunieto z indeksu maile, ktorych nie ma juz w pliku: {0} (w pliku: {1})", n, _seen.Count));
        }

        private void IndexFolder(Folder f, string key)
        {
            // Checked on entry so a cancelled walk stops before reading the next folder.
            if (_ct.IsCancellationRequested) return;

            bool isSearch = false;
            try
            {
                PropertyAccessor pa = f.PropertyAccessor;
                try
                {
                    try
                    {
                        // Any failure leaves isSearch false and the folder is treated as normal.
                        object v = pa.GetProperty(PR_FOLDER_TYPE);
                        if (v is int && (int)v == 2) isSearch = true; // foldery szukania (wirtualne)
                    }
                    catch { }
                }
                finally { Rel(pa); }
            }
            catch { }

            // If DefaultItemType cannot be read, the folder is assumed to hold mail and is
            // scanned.
            if (!isSearch && SafeVal(delegate { return f.DefaultItemType; }, OlItemType.olMailItem) == OlItemType.olMailItem)
            {
                // Only a non-fatal COM error is handled here; a fatal one climbs to RunCore, which
                // reconnects and restarts the file.
                try { IndexItems(f, key); }
                catch (COMException cex) when (!IsFatal(cex))
                {
                    _log("    BLAD folderu " + SafeStr(delegate { return f.FolderPath; }) + ": " + cex.Message);
                    Errors++;
                }
            }

            // Subfolders of a search folder are not walked.
            if (isSearch) return; // wirtualne - unikamy petli i zdublowania maili

            // Subfolders are walked even under non-mail folders; each one is released after its
            // subtree.
            foreach (Folder sub in f.Folders)
            {
                try { IndexFolder(sub, key); }
                finally { Rel(sub); }
                if (_ct.IsCancellationRequested) return;
            }
        }

        private void IndexItems(Folder f, string key)
        {
            // Used for the status display, for logging and as the FolderPath of each record.
            string folderPath = SafeStr(delegate { return f.FolderPath; });
            _st.Folder = folderPath; PushStatus(false);
            string storeId = SafeStr(delegate { return f.StoreID; });

            // Czytamy tabele folderu: EntryID, data modyfikacji i klasa wiadomosci.
            Table tbl = f.GetTable(Type.Missing, Type.Missing);
            // Per-folder baselines for the summary line at the end.
            int addedBefore = Added, scannedBefore = Scanned;
            try
            {
                // Only the three columns read below are loaded for each row.
                tbl.Columns.RemoveAll();
                tbl.Columns.Add("EntryID");
                tbl.Columns.Add("LastModificationTime");
                tbl.Columns.Add("MessageClass");

                while (!tbl.EndOfTable)
                {
                    if (_ct.IsCancellationRequested) break;
                    string entryId = null, cls = null;
                    long lastMod = 0;
                    // The row is released right after its values are copied.
                    Row row = tbl.GetNextRow();
                    try
                    {
                        entryId = row["EntryID"] as string;
                        cls = row["MessageClass"] as string;
                        object lm = row["LastModificationTime"];
                        // A missing or non-DateTime value leaves lastMod at 0.
                        if (lm is DateTime) lastMod = ((DateTime)lm).ToUniversalTime().Ticks;
                    }
                    finally { Rel(row); }

                    // Counted before any filtering, so Scanned includes skipped and empty rows.
                    Scanned++;
                    // A row without an EntryID is counted as scanned only, not as skipped.
                    if (string.IsNullOrEmpty(entryId)) continue;
                    // tylko maile (IPM.Note) i posty (IPM.Post)
                    if (cls != null && !cls.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase)
                                    && !cls.StartsWith("IPM.Post", StringComparison.OrdinalIgnoreCase))
                    { Skipped++; continue; }

                    // Added before the unchanged check, so mails skipped as unchanged are not
                    // purged later.
                    _seen.Add(entryId);
                    // znana data -> porownaj; brak w indeksie -> nowy mail -> dodaj
                    long oldLm;
                    // Equal times skip the item; a different time deletes the old entry so it is
                    // inserted again below.
                    if (_db.TryGetLastMod(entryId, out oldLm))
                    {
                        if (oldLm == lastMod) { Skipped++; continue; }
                        _db.Delete(entryId); // zmieniony - indeksujemy na nowo
                    }

                    try
                    {
                        // False means GetItemFromID did not return a MailItem; such items count as
                        // skipped.
                        if (IndexOne(entryId, storeId, folderPath, key, lastMod)) Added++;
                        else Skipped++;
                    }
                    catch (COMException cex) when (!IsFatal(cex))
                    {
                        // Fatal COM errors are not caught here and go up to the reconnect logic;
                        // only the first 30 errors of the whole run are logged.
                        Errors++;
                        if (Errors <= 30) _log("    blad wiadomosci: " + cex.Message);
                    }
                    catch (System.Exception ex) when (!(ex is COMException))
                    {
                        Errors++;
                        if (Errors <= 30) _log("    blad wiadomosci: " + ex.Message);
                    }

                    // Keeps transactions short; e.g. with CommitEvery 100, the 250th handled row
                    // of a file triggers the second commit.
                    if (++_pending >= CommitEvery) { _db.Commit(); _db.Begin(); _pending = 0; PushStatus(false); }
                    // Logged when Scanned equals a multiple of 2000 at this point; rows that left
                    // the loop body early do not reach the check.
                    if (Scanned % 2000 == 0) _log(string.Format("    ... przejrzano {0}, nowych {1}", Scanned, Added));
                }
            }
            finally { Rel(tbl); }

            // Only folders that added something get a summary line.
            if (Added > addedBefore)
                _log(string.Format("  {0}: nowych {1} (z {2})", folderPath, Added - addedBefore, Scanned - scannedBefore));
        }

        private bool IndexOne(string entryId, string storeId, string folderPath, string key, long lastMod)
        {
            // The StoreID narrows the EntryID lookup to this file's store.
            object item = _ns.GetItemFromID(entryId, storeId);
            // Anything that is not a MailItem is released and reported as not added.
            MailItem mail = item as MailItem;
            if (mail == null) { Rel(item); return false; }

            try
            {
                var r = new MailRecord();
                r.EntryId = entryId; r.StoreKey = key; r.FolderPath = folderPath; r.LastMod = lastMod;
                r.Subject = SafeStr(delegate { return mail.Subject; });
                r.Sender = SafeStr(delegate { return mail.SenderName; });

                string headers = "";
                // Every property read goes through SafeVal or SafeStr, so one unreadable property
                // leaves an empty value instead of losing the mail.
                PropertyAccessor pa = SafeVal(delegate { return mail.PropertyAccessor; }, null);
                if (pa != null)
                {
                    headers = SafeStr(delegate { return pa.GetProperty(PR_HEADERS) as string; });
                    // Fallback for the sender address: the first property, then the second, then
                    // SenderEmailAddress below, which is used only when the address type is SMTP.
                    string smtp = SafeStr(delegate { return pa.GetProperty(PR_SENDER_SMTP) as string; });
                    if (string.IsNullOrEmpty(smtp))
                        smtp = SafeStr(delegate { return pa.GetProperty(PR_SENT_REP_SMTP) as string; });
                    r.SenderAddr = smtp;
                    Rel(pa);
                }
                if (string.IsNullOrEmpty(r.SenderAddr)
                    && SafeStr(delegate { return mail.SenderEmailType; }) == "SMTP")
                    r.SenderAddr = SafeStr(delegate { return mail.SenderEmailAddress; });

                // adresaci + naglowki From/To/Cc/Reply-To/Sender; z naglowkow takze Message-ID
                var sb = new StringBuilder();
                // Searchable recipient text: To, "; ", CC, then each matched header line.
                sb.Append(SafeStr(delegate { return mail.To; })).Append("; ")
                  .Append(SafeStr(delegate { return mail.CC; }));
                if (!string.IsNullOrEmpty(headers))
                {
                    // Folded header lines are joined; their line breaks become spaces.
                    foreach (Match m in HdrRx.Matches(headers))
                        sb.Append(' ').Append(m.Value.Replace("\r", " ").Replace("\n", " "));
                    Match mm = MsgIdRx.Match(headers);
                    // The stored Message-ID keeps its angle brackets; only the first match is
                    // used.
                    if (mm.Success) r.MsgId = mm.Groups[1].Value;
                }
                r.Recipients = sb.ToString();

                // data: odebrania, a gdy brak - wyslania, a gdy brak - utworzenia
                DateTime when = SafeVal(delegate { return mail.ReceivedTime; }, DateTime.MinValue);
                // Fallback order received, sent, created; a value outside 1990–2100, or a failed
                // read giving MinValue, moves to the next.
                if (!ValidDate(when)) when = SafeVal(delegate { return mail.SentOn; }, DateTime.MinValue);
                if (!ValidDate(when)) when = SafeVal(delegate { return mail.CreationTime; }, DateTime.MinValue);
                // new DateTimeOffset treats a Local or Unspecified time as local time; with no
                // valid date the record gets 0.
                r.SentUtc = ValidDate(when) ? new DateTimeOffset(when).ToUnixTimeSeconds() : 0;

                // tresc: zwykly tekst, a gdy pusty - HTML bez znacznikow
                string body = SafeStr(delegate { return mail.Body; });
                // HTML fallback: script and style blocks go first, then every remaining tag
                // becomes a space, then entities are decoded.
                if (string.IsNullOrWhiteSpace(body))
                {
                    string html = SafeStr(delegate { return mail.HTMLBody; });
                    if (!string.IsNullOrEmpty(html))
                        body = WebUtility.HtmlDecode(Regex.Replace(
                                   Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", " ",
                                                 RegexOptions.Singleline | RegexOptions.IgnoreCase),
                                   "<[^>]+>", " "));
                }
                // Truncated to MaxBodyChars characters.
                if (body != null && body.Length > MaxBodyChars) body = body.Substring(0, MaxBodyChars);
                r.Body = body;

                r.Unread = SafeVal(delegate { return mail.UnRead; }, false) ? 1 : 0;
                r.Categories = SafeStr(delegate { return mail.Categories; });
                r.Flag = (int)SafeVal(delegate { return mail.FlagStatus; }, OlFlagStatus.olNoFlag);
                r.Importance = (int)SafeVal(delegate { return mail.Importance; }, OlImportance.olImportanceNormal);

                // Fills the attachment fields of r before the record is inserted.
                IndexAttachments(mail, r);

                _db.Insert(r);
                return true;
            }
            finally { Rel(mail); }
        }

        /// <summary>
        /// Zbiera nazwy zalacznikow i wyciaga tekst z zalacznikow obslugiwanych typow.
        /// </summary>
        private void IndexAttachments(MailItem mail, MailRecord r)
        {
            var names = new StringBuilder();
            var text = new StringBuilder();
            Attachments atts = null;
            try
            {
                atts = mail.Attachments;
                // AttCount counts all attachments, including ones whose text is not extracted.
                int n = atts.Count;
                r.AttCount = n;
                // E.g. a limit of 10 MB gives 10485760 bytes.
                long maxBytes = _cfg.MaxAttachmentMB * 1024L * 1024L;

                // Attachments is 1-based.
                for (int i = 1; i <= n; i++)
                {
                    Attachment a = null;
                    string tmp = null;
                    try
                    {
                        a = atts[i];
                        string name = SafeStr(delegate { return a.FileName; });
                        // Every name is listed, separated by "; ", whether or not its text is
                        // extracted.
                        names.Append(name).Append("; ");

                        string ext = Path.GetExtension(name ?? "");
                        // Extraction needs remaining budget, a supported extension and a by-value
                        // attachment within the size limit; a failed Type read gives olOLE and
                        // excludes it, while a failed Size read gives 0 and passes.
                        if (text.Length < MaxAttachChars && TextExtractor.Supports(ext)
                            && SafeVal(delegate { return a.Type; }, OlAttachmentType.olOLE) == OlAttachmentType.olByValue
                            && SafeVal(delegate { return a.Size; }, 0L) <= maxBytes)
                        {
                            // A random name with the lowercased original extension keeps files
                            // from colliding and lets the extractor pick the format.
                            tmp = Path.Combine(_tempDir, Guid.NewGuid().ToString("N") + ext.ToLowerInvariant());
                            a.SaveAsFile(tmp);
                            // The remaining budget is passed so the total per mail stays within
                            // MaxAttachChars.
                            string t = TextExtractor.Extract(tmp, ext, MaxAttachChars - text.Length);
                            if (t.Length > 0) text.Append(t).Append(' ');
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A lost connection is rethrown so the file is retried; any other
                        // attachment error drops only that attachment.
                        if (ex is COMException && IsFatal((COMException)ex)) throw;
                        // pozostale bledy zalacznika pomijamy
                    }
                    finally
                    {
                        // The temp file is deleted even when extraction failed.
                        if (tmp != null) { try { File.Delete(tmp); } catch { } }
                        Rel(a);
                    }
                }
            }
            finally { Rel(atts); }

            r.AttNames = names.ToString();
            r.AttText = text.ToString();
        }

        private static bool ValidDate(DateTime t)
        {
            // Accepted range is the years 1990 to 2100 inclusive; e.g. MinValue, year 1, fails.
            return t.Year >= 1990 && t.Year <= 2100;
        }

        private static T SafeVal<T>(Func<T> f, T def)
        {
            // Any exception, not only a COM error, yields the default.
            try { return f(); } catch { return def; }
        }

        private static string SafeStr(Func<string> f)
        {
            // Both null and an exception become "", so callers never see null.
            try { return f() ?? ""; } catch { return ""; }
        }

        private static void Rel(object o)
        {
            // Non-COM objects and null are ignored, and release errors are swallowed, so it can
            // run in any finally block.
            try { if (o != null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o); }
            catch { }
        }

        /// <summary>
        /// Multiline makes ^ match at each line start; a following line that begins with a space or
        /// tab is taken as part of the same header.
        /// </summary>
        private static readonly Regex HdrRx = new Regex(
            @"^(?:From|To|Cc|Reply-To|Sender):[^\r\n]*(?:\r?\n[ \t][^\r\n]*)*",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// Group 1 is the bracketed id; the header name is matched without regard to case.
        /// </summary>
        private static readonly Regex MsgIdRx = new Regex(
            @"^Message-ID:\s*(<[^>\r\n]+>)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
    }
}
