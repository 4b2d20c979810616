/*
 * The tests cover the core library without Outlook. IndexDbTests builds a fresh index of three
 * mails whose attachment text comes from a docx and a pdf made in the constructor. It checks plain
 * and Outlook-syntax search, state updates, deletion and store stats. SettingsAndTextsTests
 * round-trips AppConfig and checks Loc texts. LicensingRulesTests covers key checksums, token
 * rejection, the state file and error messages. UpdaterTests covers the update cache and version
 * comparison. Several tests write to the real per-user paths of AppConfig, LicenseOptions and
 * AppPaths.DataDir, and delete those files in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using PstSearch.Core;
using PstSearch.Core.Licensing;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace PstSearch.Tests
{
    public class IndexDbTests : IDisposable
    {
        /// <summary>
        /// A new directory and database for each test instance, so inserts and deletes never leak
        /// between tests.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "pst-core-" + Guid.NewGuid().ToString("N"));
        readonly IndexDb _db;

        /// <summary>
        /// Local noon on the given day converted to Unix seconds. Noon keeps the day unchanged in
        /// UTC for any offset up to 12 hours, so year and range filters behave the same in any
        /// zone.
        /// </summary>
        static long Unix(int y, int m, int d) { return new DateTimeOffset(new DateTime(y, m, d, 12, 0, 0, DateTimeKind.Local)).ToUnixTimeSeconds(); }

        public IndexDbTests()
        {
            Directory.CreateDirectory(_dir);
            // With create set to true, opening works even though the sub directory does not exist
            // yet.
            _db = IndexDb.Open(Path.Combine(_dir, "sub", "index.db"), true);
            // StoreKey KEY1 in the records is resolved through this mapping, which is where
            // hit.StorePath comes from.
            _db.SetStore("KEY1", Path.Combine(_dir, "Poczta.pst"), "Poczta");

            // Zalaczniki: maly .docx i .pdf tworzone w tescie, tekst przez TextExtractor.
            string docx = Path.Combine(_dir, "a.docx"), pdf = Path.Combine(_dir, "b.pdf");
            // A zip holding only word/document.xml is enough for TextExtractor to read the docx
            // text.
            using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open(), Encoding.UTF8))
                w.Write("<w:document xmlns:w=\"x\"><w:body><w:p><w:r><w:t>Kontrakt serwisowy</w:t></w:r></w:p></w:body></w:document>");
            // PdfPig writes a one-page PDF whose Helvetica text the extractor reads back.
            var b = new PdfDocumentBuilder();
            var font = b.AddStandard14Font(Standard14Font.Helvetica);
            b.AddPage(PageSize.A4).AddText("Protokol odbioru", 12, new UglyToad.PdfPig.Core.PdfPoint(40, 700), font);
            File.WriteAllBytes(pdf, b.Build());
            // Extension matching ignores case: ".DOCX" is supported, ".exe" is not.
            Assert.True(TextExtractor.Supports(".DOCX") && !TextExtractor.Supports(".exe"));
            string att = TextExtractor.Extract(docx, ".docx", 1000) + " " + TextExtractor.Extract(pdf, ".pdf", 1000);
            // A missing file gives an empty string rather than an exception.
            Assert.Equal("", TextExtractor.Extract(Path.Combine(_dir, "brak.pdf"), ".pdf", 1000));
            // The last argument caps the extracted length: 4 gives "Kont".
            Assert.Equal("Kont", TextExtractor.Extract(docx, ".docx", 4));

            _db.Begin();
            // E1 is the only mail with attachments, the only unread one, and the only one with
            // flag -1. Its Polish body checks diacritic folding.
            _db.Insert(new MailRecord { EntryId = "E1", StoreKey = "KEY1", FolderPath = "\\Poczta\\Odebrane", Subject = "Faktura za marzec", Sender = "Jan Kowalski", SenderAddr = "jan@firma.pl", Recipients = "Anna Nowak <anna@biuro.pl>", Body = "Zażółć gęślą jaźń, płatność przelewem.", SentUtc = Unix(2024, 3, 5), AttNames = "umowa.docx; protokol.pdf; ", AttText = att, AttCount = 2, Unread = 1, Flag = -1 });
            _db.Insert(new MailRecord { EntryId = "E2", StoreKey = "KEY1", FolderPath = "\\Poczta\\Odebrane", Subject = "Spotkanie w piątek", Sender = "Anna Nowak", SenderAddr = "anna@biuro.pl", Recipients = "Jan Kowalski <jan@firma.pl>", Body = "Omówimy fakturę i budżet.", SentUtc = Unix(2025, 6, 1) });
            // E3 has "Faktura" only in the sender's name, which the scope tests rely on.
            _db.Insert(new MailRecord { EntryId = "E3", StoreKey = "KEY1", FolderPath = "\\Poczta\\Wysłane", Subject = "Budżet roczny", Sender = "Piotr Faktura", SenderAddr = "piotr@x.pl", Recipients = "Jan Kowalski", Body = "Plan wydatków na rok.", SentUtc = Unix(2023, 1, 10) });
            _db.Commit();
        }

        public void Dispose()
        {
            _db.Dispose();
            try { Directory.Delete(_dir, true); } catch { }
        }

        /// <summary>
        /// Returns only entry IDs, with at most 100 hits.
        /// </summary>
        List<string> S(string q, SearchScope s = SearchScope.All, SortMode o = SortMode.Newest)
        {
            return _db.Search(q, s, o, 100).Select(h => h.EntryId).ToList();
        }

        List<string> O(string q, SearchScope s = SearchScope.All)
        {
            return _db.SearchOutlook(q, s, SortMode.Newest, 100).Select(h => h.EntryId).ToList();
        }

        [Fact]
        public void IndexesAndFindsMailsWithAttachmentText()
        {
            // The prefix "faktur" matches E1's subject, E2's body ("fakturę") and E3's sender.
            // Sorted by SentUtc, newest first, that gives E2, E1, E3.
            Assert.Equal(new[] { "E2", "E1", "E3" }, S("faktur"));
            Assert.Equal(new[] { "E3", "E1", "E2" }, S("faktur", SearchScope.All, SortMode.Oldest));
            var hit = _db.Search("kontrakt", SearchScope.Attachments, SortMode.Newest, 10).Single();
            Assert.Equal("E1", hit.EntryId);
            Assert.Equal(Path.Combine(_dir, "Poczta.pst"), hit.StorePath);
            Assert.Equal(1, hit.Unread);
            Assert.Equal(-1, hit.Flag);
            Assert.Equal(new[] { "E1" }, S("protokol", SearchScope.Attachments));
            // The Outlook-syntax search with scope All also covers attachment text.
            Assert.Equal(new[] { "E1" }, O("protokol"));
            Assert.Equal(3, _db.CountMails());
            // Body text is stored lowercased with diacritics removed: "Zażółć gęślą jaźń" becomes
            // "zazolc gesla jazn".
            Assert.Contains("zazolc gesla jazn", _db.GetBodyText(hit.Id));
        }

        [Fact]
        public void ScopeNegativeAndPhraseRules()
        {
            // slowo z tematu: zakres Temat tak, Nadawca nie
            Assert.Equal(new[] { "E1" }, S("faktura", SearchScope.Subject));
            // In sender scope only E3 matches, through the sender name "Piotr Faktura".
            Assert.Equal(new[] { "E3" }, S("faktura", SearchScope.Sender));
            Assert.Equal(new[] { "E1", "E3" }.OrderBy(x => x), S("faktura", SearchScope.Subject | SearchScope.Sender).OrderBy(x => x));
            // Both E2 and E3 list Jan Kowalski as recipient; E1 does not.
            Assert.Equal(new[] { "E2", "E3" }, S("kowalski", SearchScope.Recipient));
            Assert.Equal(new[] { "E1" }, S("zazolc"));
            // "budzet" matches E2's "budżet" and E3's "Budżet", so the minus term leaves only E1.
            Assert.Equal(new[] { "E1" }, S("faktur -budzet"));
            // A quoted phrase must appear with its words in order and next to each other, so the
            // reversed phrase finds nothing.
            Assert.Equal(new[] { "E1" }, S("\"gesla jazn\""));
            Assert.Empty(S("\"jazn gesla\""));
            // A whitespace-only query gives no hits rather than all mails.
            Assert.Empty(S("   "));
            // Terms come back lowercased and folded. The negated term and the one-letter "x" are
            // dropped, and the phrase stays one term.
            Assert.Equal(new List<string> { "faktura", "gesla jazn" }, IndexDb.ExtractTerms("Faktura -budżet \"gęślą jaźń\" x"));
        }

        [Fact]
        public void OutlookSyntaxFieldsAndOperators()
        {
            Assert.Equal(new[] { "E2" }, O("from:anna"));
            Assert.Equal(new[] { "E1" }, O("subject:faktura"));
            // hasattachments follows the attachment count, so only E1 counts as having
            // attachments.
            Assert.Equal(new[] { "E1" }, O("hasattachments:yes"));
            Assert.Equal(new[] { "E2", "E3" }, O("hasattachments:no"));
            Assert.Equal(new[] { "E2" }, O("received:2025"));
            // The range keeps E2 and E1, newest first; E3 falls before it.
            Assert.Equal(new[] { "E2", "E1" }, O("date:2024-01-01..2025-12-31"));
            Assert.Equal(new[] { "E1" }, O("faktur AND firma AND NOT from:anna"));
            // "wydatkow" matches E3's "wydatków" after folding.
            Assert.Equal(new[] { "E2", "E3" }, O("spotkanie OR wydatkow"));
            Assert.Equal(new[] { "E2", "E3" }, O("NOT hasattachments:yes"));
            // The bracketed OR group and subject:faktura are joined by an implicit AND.
            Assert.Equal(new[] { "E1" }, O("(budzet OR faktura) subject:faktura"));
            // A quoted field value matches the full sender name. E3 also contains "Budżet" but its
            // sender is Piotr.
            Assert.Equal(new[] { "E2" }, O("from:\"anna nowak\" budzet"));
            // Only free positive terms and from: values remain. "piotr" is dropped as negated, and
            // the hasattachments and date filters are dropped too.
            Assert.Equal(new List<string> { "anna", "faktura" }, IndexDb.ExtractTermsOutlook("from:anna NOT piotr faktura hasattachments:yes date:2024"));
        }

        [Fact]
        public void StateUpdateDeleteAndStoreStats()
        {
            var hit = _db.Search("faktura", SearchScope.Subject, SortMode.Newest, 10).Single();
            // Writes straight to the database file by path, not through _db. The next search
            // through _db sees unread 0, the new categories and flag 2, and TryGetLastMod returns
            // the last argument, 12345.
            IndexDb.UpdateStateDirect(_db.DbPath, hit.Id, 0, "Czerwona", 2, 2, 12345);
            hit = _db.Search("faktura", SearchScope.Subject, SortMode.Newest, 10).Single();
            Assert.Equal(0, hit.Unread);
            Assert.Equal("Czerwona", hit.Categories);
            Assert.Equal(2, hit.Flag);
            long lm;
            Assert.True(_db.TryGetLastMod("E1", out lm));
            Assert.Equal(12345, lm);

            var stats = _db.GetStoreStats();
            // Stats are keyed by store path ignoring case, so the upper-case lookup finds the
            // three mails.
            Assert.Equal(3, stats[Path.Combine(_dir, "POCZTA.PST")].Key);
            _db.Delete("E1");
            // Deleting an unknown entry ID does not throw.
            _db.Delete("unknown");
            // Deleting E1 also removes its attachment text from search.
            Assert.Empty(S("kontrakt"));
            Assert.Equal(2, _db.CountMails());
            Assert.Equal(new[] { "E2", "E3" }.ToList(), _db.GetEntryIds("KEY1").OrderBy(x => x).ToList());
        }

        [Fact]
        public void OpenWithoutCreateFailsOnMissingFile()
        {
            Assert.Throws<FileNotFoundException>(() => IndexDb.Open(Path.Combine(_dir, "none.db"), false));
        }
    }

    public class SettingsAndTextsTests
    {
        [Fact]
        public void ConfigRoundTripMutateAndUpgrade()
        {
            // Starts from no settings file, so Load returns defaults, with the database in
            // AppPaths.DataDir.
            File.Delete(AppConfig.FilePath);
            var c = AppConfig.Load();
            Assert.Equal(Path.Combine(AppPaths.DataDir, "index.db"), c.DbPath);
            c.Sources.Add("/tmp/a.pst");
            c.Sources.Add("/tmp/folder");
            // Norm trims spaces; IsOff later normalises "/tmp/x/../a.pst" to the same path.
            c.Off.Add(AppConfig.Norm(" /tmp/a.pst "));
            c.Arch.Add(AppConfig.Norm("/tmp/b.pst"));
            c.NoArch.Add(AppConfig.Norm("/tmp/c.pst"));
            c.Lang = "pl";
            c.PstToleranceKB = 64;
            c.Save();
            var d = AppConfig.Load();
            Assert.Equal(new[] { "/tmp/a.pst", "/tmp/folder" }, d.Sources);
            Assert.True(d.IsOff("/tmp/x/../a.pst"));
            Assert.False(d.IsOff("/tmp/b.pst"));
            Assert.True(d.IsArch("/tmp/b.pst"));
            Assert.Contains(AppConfig.Norm("/tmp/c.pst"), d.NoArch);
            Assert.Equal("pl", d.Lang);
            Assert.Equal(64, d.PstToleranceKB);

            // Mutate loads, changes and saves, so the earlier Arch entry survives beside the new
            // one.
            AppConfig.Mutate(x => x.Arch.Add(AppConfig.Norm("/tmp/d.pst")));
            Assert.True(AppConfig.Load().IsArch("/tmp/d.pst"));
            Assert.True(AppConfig.Load().IsArch("/tmp/b.pst"));

            // A file with only two keys. UpgradeFile adds version, db and the default
            // pst_tolerance_kb of 512, and keeps the keys that were there.
            File.WriteAllText(AppConfig.FilePath, "source=/tmp/z.pst\nmax_attachment_mb=7\n");
            AppConfig.UpgradeFile();
            string text = File.ReadAllText(AppConfig.FilePath);
            Assert.Contains("version=" + AppInfo.Version, text);
            Assert.Contains("db=", text);
            Assert.Contains("pst_tolerance_kb=512", text);
            Assert.Contains("max_attachment_mb=7", text);
            Assert.Contains("source=/tmp/z.pst", text);
            File.Delete(AppConfig.FilePath);
        }

        [Fact]
        public void TextsInPolishAndEnglish()
        {
            string old = Loc.Lang;
            try
            {
                Loc.Lang = "pl";
                Assert.Equal("Ustawienia", Loc.T("Ustawienia"));
                Assert.Equal("Wersja próbna: zostało 5 dni", Loc.L("lic.state.trial_left", 5));
                Loc.Lang = "en";
                Assert.Equal("Settings", Loc.T("Ustawienia"));
                Assert.Equal("Trial: 5 days left", Loc.L("lic.state.trial_left", 5));
                // An unknown text comes back unchanged, and an unknown key comes back as the key
                // itself.
                Assert.Equal("Nieznany tekst", Loc.T("Nieznany tekst"));
                Assert.Equal("lic.unknown", Loc.L("lic.unknown"));
                Loc.Lang = "de";
                // "de" has no texts of its own and falls back to English.
                Assert.Equal("Settings", Loc.T("Ustawienia"));
                AppConfig.Mutate(c => c.Lang = "pl");
                // Reload takes the language from the saved settings file.
                Loc.Reload();
                Assert.Equal("pl", Loc.Lang);
            }
            finally { Loc.Lang = old; File.Delete(AppConfig.FilePath); }
        }
    }

    public class LicensingRulesTests
    {
        /// <summary>
        /// 32 characters: the digits and the letters except I, L, O and U.
        /// </summary>
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        [Fact]
        public void KeyFormatAndChecksum()
        {
            string body = "ABCDE12345FGHJK6789";
            // The check character is the alphabet character at the sum of the 19 body characters'
            // indexes mod 32. It ends the last group: PSTS-5-5-5-4 plus check.
            int sum = body.Sum(ch => Alphabet.IndexOf(ch));
            string good = "psts-" + body.Substring(0, 5) + "-" + body.Substring(5, 5) + "-" + body.Substring(10, 5) + "-" + body.Substring(15, 4) + Alphabet[sum % 32];
            // A lower-case prefix and surrounding spaces are accepted.
            Assert.True(LicenseService.IsKeyFormatValid(" " + good + " "));
            char wrong = Alphabet[(sum + 1) % 32];
            Assert.False(LicenseService.IsKeyFormatValid(good.Substring(0, good.Length - 1) + wrong));
            Assert.False(LicenseService.IsKeyFormatValid("PSTS-ABCDE-12345"));
            Assert.False(LicenseService.IsKeyFormatValid("PSTS-ABCDI-12345-FGHJK-6789" + Alphabet[sum % 32]));
        }

        [Fact]
        public void TokenRejections()
        {
            LicenseTokenData d;
            // Whitespace alone gives Missing; three parts, or two parts that don't decode as a
            // token, give Malformed.
            Assert.Equal(TokenResult.Missing, LicenseToken.ParseAndVerify(" ", "fp", 0, out d));
            Assert.Equal(TokenResult.Malformed, LicenseToken.ParseAndVerify("a.b.c", "fp", 0, out d));
            Assert.Equal(TokenResult.Malformed, LicenseToken.ParseAndVerify("e30.AAAA", "fp", 0, out d));
            // A signature of 64 zero bytes: kid r9 is rejected as UnknownKey before signature
            // checking, and r1 fails as BadSignature.
            string sig = Base64Url.Encode(new byte[64]);
            string other = Base64Url.Encode(Encoding.UTF8.GetBytes("{\"v\":1,\"kid\":\"r9\",\"prod\":\"pst-search\"}"));
            Assert.Equal(TokenResult.UnknownKey, LicenseToken.ParseAndVerify(other + "." + sig, "fp", 0, out d));
            string ours = Base64Url.Encode(Encoding.UTF8.GetBytes("{\"v\":1,\"kid\":\"r1\",\"prod\":\"pst-search\",\"fp\":\"fp\",\"exp\":9999999999}"));
            Assert.Equal(TokenResult.BadSignature, LicenseToken.ParseAndVerify(ours + "." + sig, "fp", 0, out d));
            // On rejection the out data stays null.
            Assert.Null(d);
        }

        [Fact]
        public void StateFileRoundTrip()
        {
            var s = new LicenseStateData { Kind = "trial", TrialUsed = true, BlockReason = "", HighWater = new DateTime(2026, 1, 5, 14, 30, 0, DateTimeKind.Utc), ServerOffsetSec = 12.34, Seats = 3, SeatsUsed = 1, Type = "pro" };
            try
            {
                Assert.True(LicenseStore.WriteState(s));
                var r = LicenseStore.ReadState();
                Assert.Equal("trial", r.Kind);
                Assert.True(r.TrialUsed);
                Assert.Equal(s.HighWater, r.HighWater);
                // An unset ExpiresAt reads back as null.
                Assert.Null(r.ExpiresAt);
                // 12.34 reads back as 12.3, so the offset keeps one decimal place across write and
                // read.
                Assert.Equal(12.3, r.ServerOffsetSec);
                Assert.Equal(3, r.Seats);
                Assert.Equal("pro", r.Type);
                File.WriteAllText(LicenseOptions.StateFile, "{ broken");
                // Unparseable JSON gives a state of kind "none" rather than an exception.
                Assert.Equal("none", LicenseStore.ReadState().Kind);
            }
            finally { File.Delete(LicenseOptions.StateFile); }
        }

        [Fact]
        public async System.Threading.Tasks.Task MalformedKeyActivationAndMessages()
        {
            // The short key fails as INVALID_KEY, and State stays Unknown.
            var r = await LicenseService.Instance.ActivateAsync("PSTS-123", CancellationToken.None);
            Assert.Equal("INVALID_KEY", r.Code);
            Assert.False(r.Ok);
            Assert.Equal(LicenseState.Unknown, LicenseService.Instance.State);
            Assert.Equal(Loc.L("lic.err.invalid_key"), LicenseService.MessageFor(r));
            // SEAT_LIMIT uses the seat counts when they are given, and the plain text otherwise.
            Assert.Equal(Loc.L("lic.err.seat_limit", 2, 2), LicenseService.MessageFor(new LicenseResult { Code = "SEAT_LIMIT", Seats = 2, SeatsUsed = 2 }));
            Assert.Equal(Loc.L("lic.err.seat_limit_plain"), LicenseService.MessageFor(new LicenseResult { Code = "SEAT_LIMIT" }));
            Assert.Equal(Loc.L("lic.err.no_network"), LicenseService.MessageFor(new LicenseResult { Code = "TIMEOUT" }));
            // For an unknown code, the server's message wins; without one, the generic server
            // error is used.
            Assert.Equal("Serwer mowi", LicenseService.MessageFor(new LicenseResult { Code = "X", Message = "Serwer mowi" }));
            Assert.Equal(Loc.L("lic.err.server"), LicenseService.MessageFor(new LicenseResult { Code = "X" }));
        }
    }

    public class UpdaterTests
    {
        /// <summary>
        /// The update cache file shares the data directory with the index and settings.
        /// </summary>
        static string Cache { get { return Path.Combine(AppPaths.DataDir, "update.txt"); } }

        [Fact]
        public void CachedVersionAndAutoCheck()
        {
            try
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The notes value unescapes "\n" into a line break; the version there is newer
                // than the running one.
                File.WriteAllText(Cache, "checked=" + now + "\nversion=20991231-1\nnotes=a\\nb\nsize=10\n");
                var u = Updater.CachedAvailable();
                Assert.Equal("20991231-1", u.Version);
                Assert.Equal("a\nb", u.Notes);
                Assert.False(u.HasFile);
                // The check stamped now is not due yet, while the one stamped an hour earlier is.
                Assert.False(Updater.AutoCheckDue());
                File.WriteAllText(Cache, "checked=" + (now - 3600) + "\nversion=20200101-1\n");
                // A cached version that is not newer than the running one gives null.
                Assert.Null(Updater.CachedAvailable());
                Assert.True(Updater.AutoCheckDue());
                // A check time in the future also counts as due, as does a missing cache file.
                File.WriteAllText(Cache, "checked=" + (now + 86400) + "\n");
                Assert.True(Updater.AutoCheckDue());
                File.Delete(Cache);
                Assert.True(Updater.AutoCheckDue());
            }
            finally { File.Delete(Cache); }
        }

        [Fact]
        public void VersionParsingAndComparison()
        {
            int d, b;
            // Surrounding spaces and a leading "v" are accepted; the form is date-build.
            Assert.True(Updater.TryParseVersion(" v20261202-95 ", out d, out b));
            Assert.Equal(20261202, d);
            Assert.Equal(95, b);
            Assert.False(Updater.TryParseVersion("2026-12-02", out d, out b));
            // The date part is compared first and then the build, so a lower date loses even with
            // build 999.
            Assert.True(Updater.IsNewer(20261202, 95));
            Assert.False(Updater.IsNewer(20261202, 94));
            Assert.True(Updater.IsNewer(20261203, 1));
            Assert.False(Updater.IsNewer(20261201, 999));
        }
    }
}
