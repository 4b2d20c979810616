/*
 * Runs IndexRunner end to end against two mail files written as JSON into a temporary folder for
 * each test, plus a profile file listing both, published through an environment variable. Each
 * test builds a fresh index database with Cfg, runs the indexer through Run, then reads the
 * results back through IndexDb: per-store mail counts through Stats and Count, and full-text hits
 * through Search. The constructor writes the files and sets the variable, and Dispose clears the
 * variable and deletes the folder. Because an environment variable is process-wide, the profile
 * stays in force for the whole test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using PstSearch.Core;
using PstSearch.Indexer;
using Xunit;

namespace PstSearch.Tests
{
    /// <summary>IndexRunner na plikach zastepczego Outlooka (profil i pliki w folderze tymczasowym); licencja tu nie startuje.</summary>
    public class IndexerTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance means each test (xUnit builds a new instance per test) gets
        /// its own folder, so no files are shared between tests.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "idx-" + Guid.NewGuid().ToString("N"));
        readonly string _inbox, _arch;

        public IndexerTests()
        {
            Directory.CreateDirectory(_dir);
            _inbox = Path.Combine(_dir, "Poczta.pst");
            _arch = Path.Combine(_dir, "Archiwum.pst");
            // The inbox holds three mails and the archive two, so a full first run adds 5. Only a1
            // has an attachment, and its text is the only place the word searched for later
            // appears.
            WriteStore(_inbox, Item("a1", "Faktura marzec", "2024-03-01T10:00:00", "umowa.txt", "klauzula zabezpieczajaca"),
                               Item("a2", "Spotkanie", "2024-03-02T10:00:00"), Item("a3", "Oferta", "2024-03-03T10:00:00"));
            WriteStore(_arch, Item("b1", "Stary raport", "2020-01-01T10:00:00"), Item("b2", "Stara notatka", "2020-01-02T10:00:00"));
            // The inbox is listed first, so WriteProfile makes it the default store. The archive
            // becomes the non-default file.
            Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_PROFILE", WriteProfile(_dir, _inbox, _arch));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_PROFILE", null);
            // Any deletion error is swallowed so that teardown never fails a test.
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// Builds one mail as a JSON string, with the values inserted unescaped, so they must not
        /// contain quotes. The same timestamp fills both received and modified, so passing a new
        /// date marks the mail as changed. When att is given, attText must be non-null because its
        /// UTF-8 bytes are Base64-encoded as the attachment data.
        /// </summary>
        static string Item(string id, string subject, string modified, string att = null, string attText = null)
        {
            string a = att == null ? "" : ",\"attachments\":[{\"name\":\"" + att + "\",\"data\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(attText)) + "\"}]";
            return "{\"id\":\"" + id + "\",\"class\":\"IPM.Note\",\"subject\":\"" + subject + "\",\"sender_name\":\"Jan Nowak\",\"sender_email\":\"jan@example.com\","
                 + "\"received\":\"" + modified + "\",\"modified\":\"" + modified + "\",\"body\":\"Tresc: " + subject + "\"" + a + "}";
        }

        /// <summary>
        /// Writes a store with a single folder holding all the given items. The display name is
        /// taken from the file name.
        /// </summary>
        static void WriteStore(string path, params string[] items)
        {
            File.WriteAllText(path, "{\"display_name\":\"" + Path.GetFileNameWithoutExtension(path) + "\",\"folders\":[{\"name\":\"Skrzynka odbiorcza\",\"items\":["
                + string.Join(",", items) + "]}]}");
        }

        /// <summary>Profil z podpietymi plikami (pierwszy domyslny) - indekser nie podpina ich sam.</summary>
        static string WriteProfile(string dir, params string[] stores)
        {
            string p = Path.Combine(dir, "profile.json");
            // stores[0] becomes the default store, so at least one path is required.
            File.WriteAllText(p, "{\"stores\":[\"" + string.Join("\",\"", stores) + "\"],\"default\":\"" + stores[0] + "\"}");
            return p;
        }

        AppConfig Cfg()
        {
            // A fresh database file name on each call means each run here starts from an empty
            // index.
            return new AppConfig { DbPath = Path.Combine(_dir, "index-" + Guid.NewGuid().ToString("N") + ".db") };
        }

        static IndexRunner Run(AppConfig cfg, out int rc, Action<IndexRunner> setup = null)
        {
            // CancellationToken.None lets the run go to completion.
            var r = new IndexRunner(cfg, null, CancellationToken.None);
            // The setup callback runs before Run, so options such as Only or DefaultOnly take
            // effect for this run.
            if (setup != null) setup(r);
            rc = r.Run();
            return r;
        }

        static Dictionary<string, KeyValuePair<long, long>> Stats(AppConfig cfg)
        {
            using (var db = IndexDb.Open(cfg.DbPath, false)) return db.GetStoreStats();
        }

        static long Count(AppConfig cfg, string path)
        {
            KeyValuePair<long, long> s;
            // Looks the store up by its normalized path and returns the Key of its stats pair,
            // which these tests treat as the mail count. It returns 0 when the store has no entry
            // at all.
            return Stats(cfg).TryGetValue(AppConfig.Norm(path), out s) ? s.Key : 0;
        }

        [Fact]
        public void FirstRunAddsAll_SecondSkipsUnchanged_ChangeReindexed_RemovalPurged_ArchMarked()
        {
            var cfg = Cfg();
            int rc;
            var r = Run(cfg, out rc);
            Assert.Equal(0, rc);
            // 3 inbox mails plus 2 archive mails gives 5.
            Assert.Equal(5, r.Added);
            using (var db = IndexDb.Open(cfg.DbPath, false))
            {
                // The word exists only in the attachment of a1, so a single hit shows that
                // attachment text is decoded and indexed.
                var hits = db.Search("zabezpieczajaca", SearchScope.All, SortMode.Newest, 10);
                Assert.Single(hits);
                Assert.Equal("Faktura marzec", hits[0].Subject);
            }
            // plik nie-domyslny przejrzany w calosci -> ARCH w zapisanych ustawieniach; domyslny nie
            Assert.True(AppConfig.Load().IsArch(_arch));
            Assert.False(AppConfig.Load().IsArch(_inbox));

            // On the second run nothing has changed: the archive, already marked ARCH, is skipped
            // as a whole file, and the default file is scanned again with its 3 mails counted as
            // skipped.
            r = Run(cfg, out rc);
            Assert.Equal(0, r.Added);
            Assert.Equal(1, r.UnchangedFiles); // archiwum pominiete w calosci
            Assert.Equal(3, r.Skipped);        // domyslny przejrzany, maile bez zmian

            // a1 gets a new subject and modified date, a2 is dropped and a3 is left unchanged. The
            // expected result is 1 added (a1 re-indexed), 1 removed (a2), and 3 − 1 = 2 mails left
            // for the inbox, with the old subject no longer found.
            WriteStore(_inbox, Item("a1", "Faktura kwiecien", "2024-04-01T10:00:00", "umowa.txt", "klauzula zabezpieczajaca"),
                               Item("a3", "Oferta", "2024-03-03T10:00:00"));
            r = Run(cfg, out rc);
            Assert.Equal(1, r.Added);
            Assert.Equal(1, r.Removed);
            Assert.Equal(2, Count(cfg, _inbox));
            using (var db = IndexDb.Open(cfg.DbPath, false))
            {
                Assert.Single(db.Search("kwiecien", SearchScope.All, SortMode.Newest, 10));
                Assert.Empty(db.Search("marzec", SearchScope.All, SortMode.Newest, 10));
            }
        }

        [Fact]
        public void OffFilesSkipped_OnlyLimitsRun()
        {
            var cfg = Cfg();
            // The archive is listed in Off, so this run indexes only the inbox.
            cfg.Off.Add(AppConfig.Norm(_arch));
            int rc;
            Run(cfg, out rc);
            Assert.Equal(3, Count(cfg, _inbox));
            Assert.Equal(0, Count(cfg, _arch));

            cfg = Cfg();
            // On a new database, Only restricts the run to the archive even though nothing is in
            // Off.
            Run(cfg, out rc, r => r.Only = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { AppConfig.Norm(_arch) });
            Assert.Equal(0, Count(cfg, _inbox));
            Assert.Equal(2, Count(cfg, _arch));
        }

        [Fact]
        public void DefaultOnly_IndexesDefaultFile_Returns4WhenItIsOff()
        {
            var cfg = Cfg();
            int rc;
            // DefaultOnly indexes just the profile default, which is the inbox, and returns 0.
            Run(cfg, out rc, r => r.DefaultOnly = true);
            Assert.Equal(0, rc);
            Assert.Equal(3, Count(cfg, _inbox));
            Assert.Equal(0, Count(cfg, _arch));

            cfg = Cfg();
            // With the default file in Off, DefaultOnly has nothing to index, so the run returns 4
            // and adds nothing.
            cfg.Off.Add(AppConfig.Norm(_inbox));
            var run = Run(cfg, out rc, r => r.DefaultOnly = true);
            Assert.Equal(4, rc);
            Assert.Equal(0, run.Added);
        }

        [Fact]
        public void CancelledRun_Returns2()
        {
            var cfg = Cfg();
            // A token that is already cancelled makes Run return 2 before any mail is added.
            var r = new IndexRunner(cfg, null, new CancellationToken(true));
            Assert.Equal(2, r.Run());
            Assert.Equal(0, r.Added);
        }

        /// <summary>Bramka licencji w procesie potomnym: zablokowany license.state -> kod 2, nic w indeksie.</summary>
        [Fact]
        public void RunWithBlockedLicence_Exits2_IndexesNothing()
        {
            string data = Path.Combine(_dir, "xdg");
            Directory.CreateDirectory(Path.Combine(data, "PstSearch"));
            // A licence state of kind blocked, placed where the child process will look for its
            // data.
            File.WriteAllText(Path.Combine(data, "PstSearch", "license.state"), "{\"kind\":\"blocked\",\"block_reason\":\"LICENSE_BLOCKED\"}");
            string exe = typeof(IndexRunner).Assembly.Location;
            // Under Mono the assembly is started through the mono executable, with the quoted
            // assembly path as its first argument. Otherwise it is launched directly with --run.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "--run") { UseShellExecute = false };
            // XDG_DATA_HOME points the child at the folder holding the blocked licence state. The
            // test expects the child's index.db in the same place.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = data;
            psi.EnvironmentVariables["OUTLOOK_STANDIN_PROFILE"] = WriteProfile(_dir, _inbox);
            using (var p = Process.Start(psi))
            {
                // Waits at most 60 seconds so a hung child fails the test instead of blocking it.
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(2, p.ExitCode);
            }
            string db = Path.Combine(data, "PstSearch", "index.db");
            // The child may exit before creating the database. If the file does exist, it must
            // contain no mails.
            if (File.Exists(db)) using (var d = IndexDb.Open(db, false)) Assert.Equal(0, d.CountMails());
        }
    }
}
