/*
 * Keeps a SQLite index of mail messages and answers searches over it. A writer opens it through
 * Open, wraps batches of Delete and Insert calls between Begin and Commit, and stores a size and
 * mtime signature per store file so an unchanged file can be skipped. Each Insert writes a mails
 * row plus an FTS4 row whose docid is that row's id. Search turns a flat query into one MATCH
 * expression plus negative subqueries, while SearchOutlook parses field and boolean syntax into a
 * QNode tree and evaluates it as sets of mail ids. When the scope is narrower than an FTS column,
 * both paths re-check rows in code by comparing offsets() positions with the header field spans.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PstSearch.Core
{
    /// <summary>
    /// One connection is held for the instance's lifetime; the prepared commands, any open
    /// transaction and the connection are all released in Dispose, so the instance is unusable
    /// afterwards.
    /// </summary>
    public sealed class IndexDb : IDisposable
    {
        // Tokenizuje zapytanie:
        //   - ujemny termin              -> Neg
        //   - cudzysłów "..."            -> termin to cała fraza (Phrase)
        //   - cudzysłów apostrofowy      -> Phrase
        private static readonly Regex TokenRx =
            new Regex(@"(?<!\S)(-?)'([^']+)'(?!\S)" +
                      @"|(-?)""([^""]+)""" +
                      @"|(-?)(\S+)", RegexOptions.Compiled);

        /// <summary>
        /// One token from TokenRx. The regex tries a single-quoted phrase first, but only when the
        /// quotes sit at whitespace or the string edges, so an apostrophe inside a word stays part
        /// of the word. It then tries a double-quoted phrase and finally any run of non-space
        /// characters, each with an optional leading '-'. An unclosed double quote falls to the
        /// last alternative, so '"abc' becomes a word and its quote is later removed by NonWordRx.
        /// </summary>
        private struct Tok
        {
            public bool Neg;
            public bool Phrase;
            public string Text;
        }

        /// <summary>
        /// _c is the connection every instance method uses; _tx is non-null only between Begin and
        /// Commit.
        /// </summary>
        private readonly SQLiteConnection _c;
        private SQLiteTransaction _tx;

        /// <summary>
        /// Runs of characters that are neither letters nor digits; replacing them with a space
        /// turns a term into space-separated words, e.g. 'e-mail' becomes 'e mail'.
        /// </summary>
        private static readonly Regex NonWordRx = new Regex(@"[^\p{L}\p{N}]+", RegexOptions.Compiled);

        /// <summary>
        /// Matches a header keyword and colon at the start of the recipients text or after
        /// whitespace; HeaderSpans starts a new segment at each match and takes the segment's role
        /// from the keyword.
        /// </summary>
        private static readonly Regex RcpMarkRx = new Regex(@"(?<!\S)(From|To|Cc|Reply-To|Sender):",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly HashSet<string> QFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "from", "to", "cc", "subject", "body", "attachment", "attachments", "filename", "hasattachments", "received", "sent", "date" };

        public string DbPath { get; private set; }

        public static IndexDb Open(string path, bool createIfMissing)
        {
            // SqliteBootstrap.Ensure runs before any SQLite object is created. A missing file
            // either throws or, with createIfMissing, gets its parent directory created so that
            // opening the connection can create the file.
            SqliteBootstrap.Ensure();
            var exists = File.Exists(path);
            if (!exists && !createIfMissing)
                throw new FileNotFoundException("Indeks nie istnieje: " + path);
            if (!exists)
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            var db = new IndexDb(path);
            // If Init throws (for example when FTS4 is unavailable), the half-built instance is
            // disposed so its connection does not stay open, and the exception is passed on.
            try { db.Init(); } catch { db.Dispose(); throw; }
            return db;
        }

        private IndexDb(string path)
        {
            DbPath = path;
            _c = new SQLiteConnection("Data Source=" + path + ";Version=3;Pooling=False;Default Timeout=30;");
            _c.Open();
        }

        private void Exec(string sql)
        {
            using (var cmd = _c.CreateCommand()) { cmd.CommandText = sql; cmd.ExecuteNonQuery(); }
        }

        private void Init()
        {
            // WAL: wyszukiwanie czyta migawkę i nie blokuje indeksera piszącego
            // po swoim połączeniu; 15 s oczekiwania na blokadę.
            Exec("PRAGMA journal_mode=WAL;");
            // Under WAL, synchronous=NORMAL does not sync on every commit, which speeds bulk
            // indexing at some durability cost on power loss.
            Exec("PRAGMA synchronous=NORMAL;");
            Exec("PRAGMA busy_timeout=15000;");

            // entry_id is UNIQUE, so inserting a message that is already indexed fails and it has
            // to be removed with Delete first; id is reused as the docid of the message's
            // mails_fts row.
            Exec(@"CREATE TABLE IF NOT EXISTS mails(
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                entry_id TEXT NOT NULL UNIQUE,
                store_key TEXT NOT NULL,
                folder_path TEXT,
                subject TEXT,
                sender TEXT,
                sender_addr TEXT,
                recipients TEXT,
                sent_utc INTEGER,
                last_mod INTEGER,
                att_names TEXT,
                att_count INTEGER,
                msg_id TEXT);");
            Exec("CREATE INDEX IF NOT EXISTS ix_mails_date ON mails(sent_utc);");
            Exec("CREATE INDEX IF NOT EXISTS ix_mails_store ON mails(store_key);");
            Exec(@"CREATE TABLE IF NOT EXISTS stores(
                store_key TEXT PRIMARY KEY,
                path TEXT,
                display_name TEXT,
                last_indexed INTEGER);");

            // stores.file_size/file_mtime: sygnatura pliku z ostatniego indeksowania —
            // pozwala pominąć plik, gdy rozmiar i mtime są bez zmian.
            try { Exec("ALTER TABLE stores ADD COLUMN file_size INTEGER"); } catch (Exception) { }
            // Each ALTER throws when its column already exists; swallowing that lets Init run on
            // both new and older index files, adding only the columns a file lacks.
            try { Exec("ALTER TABLE stores ADD COLUMN file_mtime INTEGER"); } catch (Exception) { }
            try { Exec("ALTER TABLE mails ADD COLUMN unread INTEGER"); } catch (Exception) { }
            try { Exec("ALTER TABLE mails ADD COLUMN categories TEXT"); } catch (Exception) { }
            try { Exec("ALTER TABLE mails ADD COLUMN flag INTEGER"); } catch (Exception) { }
            try { Exec("ALTER TABLE mails ADD COLUMN importance INTEGER"); } catch (Exception) { }

            try
            {
                // fts4 + unicode61 z remove_diacritics; bez niego, gdy SQLite go nie zna.
                Exec(@"CREATE VIRTUAL TABLE IF NOT EXISTS mails_fts USING fts4(
                    header, body, atts,
                    tokenize=unicode61 ""remove_diacritics=2"");");
            }
            catch (Exception)
            {
                // Fallback for SQLite builds that reject the remove_diacritics option. If this
                // also fails the index cannot be searched, so Init reports it as
                // InvalidOperationException.
                try
                {
                    Exec(@"CREATE VIRTUAL TABLE IF NOT EXISTS mails_fts USING fts4(
                        header, body, atts,
                        tokenize=unicode61);");
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException("Ta wersja SQLite nie obsluguje FTS4/unicode61: " + e.Message, e);
                }
            }

            // Prepared statements are per connection: one writer → one set, reused per row.
            _getLm = Prep("SELECT last_mod FROM mails WHERE entry_id=@e", "@e");
            // Parameters are created empty here and only their values are set in each call, so one
            // command object per statement serves every row.
            _getId = Prep("SELECT id FROM mails WHERE entry_id=@e", "@e");
            _delMail = Prep("DELETE FROM mails WHERE id=@i", "@i");
            _delFts = Prep("DELETE FROM mails_fts WHERE docid=@i", "@i");
            _insMail = Prep(@"INSERT INTO mails(entry_id,store_key,folder_path,subject,sender,sender_addr,recipients,sent_utc,last_mod,att_names,att_count,msg_id,unread,categories,flag,importance)
                VALUES(@entry,@store,@folder,@subj,@snd,@sndaddr,@rcp,@sent,@lm,@attn,@attc,@mid,@unr,@cat,@flg,@imp)",
                "@entry", "@store", "@folder", "@subj", "@snd", "@sndaddr", "@rcp", "@sent", "@lm", "@attn", "@attc", "@mid",
                "@unr", "@cat", "@flg", "@imp");
            _insFts = Prep(@"INSERT INTO mails_fts(docid,header,body,atts)
                VALUES(@i,@hdr,@body,@atts)",
                "@i", "@hdr", "@body", "@atts");
        }

        /// <summary>
        /// Creates a command on _c with one empty named parameter per name; the six commands built
        /// in Init are disposed in Dispose.
        /// </summary>
        private SQLiteCommand Prep(string sql, params string[] names)
        {
            var cmd = _c.CreateCommand();
            cmd.CommandText = sql;
            foreach (var n in names) cmd.Parameters.Add(new SQLiteParameter(n));
            return cmd;
        }

        // Writer: one transaction per batch of rows.
        public void Begin()
        {
            // A second Begin while a transaction is open is ignored, so there is at most one; the
            // prepared commands run on the same connection and therefore inside it.
            if (_tx == null) _tx = _c.BeginTransaction();
        }

        public void Commit()
        {
            // Commits and forgets the transaction; with none open it does nothing, which lets
            // Dispose call it unconditionally.
            if (_tx != null) { _tx.Commit(); _tx.Dispose(); _tx = null; }
        }

        // Prepared statements (one set per IndexDb instance):
        // _getLm = incremental hot path, _getId/_delMail/_delFts = Delete,
        // _insMail/_insFts = Insert.
        private SQLiteCommand _getLm, _getId, _insMail, _insFts, _delMail, _delFts;

        public bool TryGetLastMod(string entryId, out long lastMod)
        {
            // False with lastMod 0 means no row for this entry id, or a NULL last_mod.
            _getLm.Parameters["@e"].Value = entryId;
            var v = _getLm.ExecuteScalar();
            if (v == null || v == DBNull.Value) { lastMod = 0; return false; }
            lastMod = Convert.ToInt64(v);
            return true;
        }

        public void Delete(string entryId)
        {
            // The row id is looked up first because both the mails row and its FTS row are keyed
            // by it; an unknown entry id returns without changes. The FTS row is removed first,
            // then the mails row, inside the current transaction if one is open.
            _getId.Parameters["@e"].Value = entryId;
            var v = _getId.ExecuteScalar();
            if (v == null || v == DBNull.Value) return;
            long id = Convert.ToInt64(v);

            _delFts.Parameters["@i"].Value = id;
            _delFts.ExecuteNonQuery();

            _delMail.Parameters["@i"].Value = id;
            _delMail.ExecuteNonQuery();
        }

        public void Insert(MailRecord r)
        {
            // Null strings are stored as empty strings, so text columns written here hold no
            // NULLs.
            _insMail.Parameters["@entry"].Value = r.EntryId;
            _insMail.Parameters["@store"].Value = r.StoreKey ?? "";
            _insMail.Parameters["@folder"].Value = r.FolderPath ?? "";
            _insMail.Parameters["@subj"].Value = r.Subject ?? "";
            _insMail.Parameters["@snd"].Value = r.Sender ?? "";
            _insMail.Parameters["@sndaddr"].Value = r.SenderAddr ?? "";
            _insMail.Parameters["@rcp"].Value = r.Recipients ?? "";
            _insMail.Parameters["@sent"].Value = r.SentUtc;
            _insMail.Parameters["@lm"].Value = r.LastMod;
            _insMail.Parameters["@attn"].Value = r.AttNames ?? "";
            _insMail.Parameters["@attc"].Value = r.AttCount;
            _insMail.Parameters["@mid"].Value = r.MsgId ?? "";
            // Negative Unread and Flag mean unknown and are stored as NULL; Search and ReadHit
            // turn NULL back into -1. Importance is stored as given.
            _insMail.Parameters["@unr"].Value = r.Unread < 0 ? (object)DBNull.Value : r.Unread;
            _insMail.Parameters["@cat"].Value = r.Categories ?? "";
            _insMail.Parameters["@flg"].Value = r.Flag < 0 ? (object)DBNull.Value : r.Flag;
            _insMail.Parameters["@imp"].Value = r.Importance;
            _insMail.ExecuteNonQuery();
            // LastInsertRowId has to be read right after the mails insert, before anything else
            // inserts on this connection, because it becomes the docid that Delete and the
            // searches use to join the FTS row to its mail.
            long id = _c.LastInsertRowId;

            _insFts.Parameters["@i"].Value = id;
            // The header column is subject, sender name, sender address and recipients joined by
            // single spaces, then folded. HeaderSpans recomputes the byte ranges of these four
            // parts in this order with these separators, so changing the layout here needs the
            // same change there.
            _insFts.Parameters["@hdr"].Value = TextFold.Fold((r.Subject ?? "") + " " + (r.Sender ?? "") + " " + (r.SenderAddr ?? "") + " " + (r.Recipients ?? ""));
            _insFts.Parameters["@body"].Value = TextFold.Fold(r.Body);
            // Attachment names and extracted attachment text share one column, so a hit in 'atts'
            // does not tell which of the two matched.
            _insFts.Parameters["@atts"].Value = TextFold.Fold((r.AttNames ?? "") + " " + (r.AttText ?? ""));
            _insFts.ExecuteNonQuery();
        }

        public void SetStore(string key, string path, string displayName)
        {
            // INSERT OR IGNORE followed by UPDATE keeps an existing row, including its file_size
            // and file_mtime signature, while refreshing path, display name and last_indexed;
            // INSERT OR REPLACE would delete the row and lose the signature.
            using (var cmd = _c.CreateCommand())
            {
                cmd.CommandText = "INSERT OR IGNORE INTO stores(store_key,path,display_name,last_indexed) VALUES(@k,@p,@d,@t)";
                cmd.Parameters.AddWithValue("@k", key);
                cmd.Parameters.AddWithValue("@p", path ?? "");
                cmd.Parameters.AddWithValue("@d", displayName ?? "");
                cmd.Parameters.AddWithValue("@t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                cmd.ExecuteNonQuery();
            }
            using (var cmd = _c.CreateCommand())
            {
                cmd.CommandText = "UPDATE stores SET path=@p, display_name=@d, last_indexed=@t WHERE store_key=@k";
                cmd.Parameters.AddWithValue("@k", key);
                cmd.Parameters.AddWithValue("@p", path ?? "");
                cmd.Parameters.AddWithValue("@d", displayName ?? "");
                cmd.Parameters.AddWithValue("@t", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                cmd.ExecuteNonQuery();
            }
        }

        public bool StoreUnchanged(string path, long size, long mtimeTicks)
        {
            using (var cmd = _c.CreateCommand())
            {
                // Matches the path case-insensitively (NOCASE folds only ASCII letters) and needs
                // both size and mtime equal to the stored signature; a cleared signature is NULL,
                // which never compares equal, so such a store always counts as changed.
                cmd.CommandText = "SELECT 1 FROM stores WHERE path=@p COLLATE NOCASE AND file_size=@s AND file_mtime=@m LIMIT 1";
                cmd.Parameters.AddWithValue("@p", path ?? "");
                cmd.Parameters.AddWithValue("@s", size);
                cmd.Parameters.AddWithValue("@m", mtimeTicks);
                var v = cmd.ExecuteScalar();
                return v != null && v != DBNull.Value;
            }
        }

        public bool StoreUnchangedTol(string path, long size, long toleranceBytes)
        {
            using (var cmd = _c.CreateCommand())
            {
                // Looser check that ignores mtime: the file counts as unchanged when its size is
                // within toleranceBytes of the stored size. Example: stored 1000000, current
                // 1000300, tolerance 512 gives ABS(300) <= 512, so true; a NULL stored size never
                // matches.
                cmd.CommandText = "SELECT 1 FROM stores WHERE path=@p COLLATE NOCASE AND file_size IS NOT NULL AND ABS(file_size - @s) <= @t LIMIT 1";
                cmd.Parameters.AddWithValue("@p", path ?? "");
                cmd.Parameters.AddWithValue("@s", size);
                cmd.Parameters.AddWithValue("@t", toleranceBytes);
                var v = cmd.ExecuteScalar();
                return v != null && v != DBNull.Value;
            }
        }

        public bool GetStoreSignature(string path, out long size, out long mtimeTicks)
        {
            size = 0;
            mtimeTicks = 0;
            using (var cmd = _c.CreateCommand())
            {
                cmd.CommandText = "SELECT file_size, file_mtime FROM stores WHERE path=@p COLLATE NOCASE LIMIT 1";
                cmd.Parameters.AddWithValue("@p", path ?? "");
                using (var rd = cmd.ExecuteReader())
                {
                    // False when no store has this path or either half of the signature is NULL;
                    // size and mtimeTicks then stay 0.
                    if (!rd.Read() || rd.IsDBNull(0) || rd.IsDBNull(1)) return false;
                    size = rd.GetInt64(0);
                    mtimeTicks = rd.GetInt64(1);
                    return true;
                }
            }
        }

        public void SetStoreSignature(string key, long size, long mtimeTicks)
        {
            using (var cmd = _c.CreateCommand())
            {
                // Keyed by store_key rather than path, so SetStore has to have created the row
                // first; otherwise the UPDATE changes nothing.
                cmd.CommandText = "UPDATE stores SET file_size=@s, file_mtime=@m WHERE store_key=@k";
                cmd.Parameters.AddWithValue("@k", key);
                cmd.Parameters.AddWithValue("@s", size);
                cmd.Parameters.AddWithValue("@m", mtimeTicks);
                cmd.ExecuteNonQuery();
            }
        }

        public void ClearStoreSignature(string key)
        {
            using (var cmd = _c.CreateCommand())
            {
                // With both columns NULL, StoreUnchanged, StoreUnchangedTol and GetStoreSignature
                // see no signature until SetStoreSignature runs again.
                cmd.CommandText = "UPDATE stores SET file_size=NULL, file_mtime=NULL WHERE store_key=@k";
                cmd.Parameters.AddWithValue("@k", key);
                cmd.ExecuteNonQuery();
            }
        }

        public List<string> GetEntryIds(string storeKey)
        {
            // Reads every entry id of one store into memory; an unknown key gives an empty list.
            var ids = new List<string>();
            using (var cmd = _c.CreateCommand())
            {
                cmd.CommandText = "SELECT entry_id FROM mails WHERE store_key=@k";
                cmd.Parameters.AddWithValue("@k", storeKey);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) ids.Add(rd.GetString(0));
            }
            return ids;
        }

        public static void UpdateStateDirect(string path, long id, int unread, string categories, int flag, int importance, long lastModTicks)
        {
            // Static variant that opens its own connection for one UPDATE and closes it, so it
            // needs no IndexDb instance; its waits are shorter than Open's, a 5-second command
            // timeout and a 5000 ms busy_timeout.
            SqliteBootstrap.Ensure();
            using (var conn = new SQLiteConnection("Data Source=" + path + ";Version=3;Pooling=False;Default Timeout=5;"))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA busy_timeout=5000;";
                    cmd.ExecuteNonQuery();
                    // last_mod is overwritten only when lastModTicks is positive; passing 0
                    // updates the state columns and keeps the stored last_mod.
                    cmd.CommandText = "UPDATE mails SET unread=@u, categories=@c, flag=@f, importance=@i" +
                                      (lastModTicks > 0 ? ", last_mod=@m" : "") + " WHERE id=@id";
                    cmd.Parameters.AddWithValue("@u", unread);
                    cmd.Parameters.AddWithValue("@c", categories ?? "");
                    cmd.Parameters.AddWithValue("@f", flag);
                    cmd.Parameters.AddWithValue("@i", importance);
                    if (lastModTicks > 0) cmd.Parameters.AddWithValue("@m", lastModTicks);
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void UpdateState(long id, int unread, string categories, int flag, int importance, long lastModTicks)
        {
            using (var cmd = _c.CreateCommand())
            {
                // Same update as UpdateStateDirect but on this instance's connection, so it joins
                // an open transaction; an id without a row changes nothing.
                cmd.CommandText = "UPDATE mails SET unread=@u, categories=@c, flag=@f, importance=@i" +
                                  (lastModTicks > 0 ? ", last_mod=@m" : "") + " WHERE id=@id";
                cmd.Parameters.AddWithValue("@u", unread);
                cmd.Parameters.AddWithValue("@c", categories ?? "");
                cmd.Parameters.AddWithValue("@f", flag);
                cmd.Parameters.AddWithValue("@i", importance);
                if (lastModTicks > 0) cmd.Parameters.AddWithValue("@m", lastModTicks);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        public string GetBodyText(long id)
        {
            // mails_fts_content is the FTS4 content table, where the body column is stored as
            // c1body; the text returned is the body as Insert wrote it, after TextFold.Fold. Any
            // error, such as a missing table, and a missing row both give an empty string.
            try
            {
                using (var cmd = _c.CreateCommand())
                {
                    cmd.CommandText = "SELECT c1body FROM mails_fts_content WHERE docid=@i";
                    cmd.Parameters.AddWithValue("@i", id);
                    var v = cmd.ExecuteScalar();
                    return (v == null || v == DBNull.Value) ? "" : Convert.ToString(v);
                }
            }
            catch (Exception) { return ""; }
        }

        // Terminy do podświetlania: nieujemne tokeny, bez powtórzeń.
        public static List<string> ExtractTerms(string input)
        {
            // Example: 'foo -bar "New York" x' gives the folded, lowercased forms of 'foo' and
            // 'New York'; '-bar' is negative and 'x' is shorter than two characters.
            var terms = new List<string>();
            if (string.IsNullOrWhiteSpace(input)) return terms;
            foreach (var t in Tokens(input))
            {
                if (t.Neg) continue;
                var s = NonWordRx.Replace(TextFold.Fold(t.Text), " ").Trim().ToLowerInvariant();
                if (s.Length >= 2 && !terms.Contains(s)) terms.Add(s);
            }
            return terms;
        }

        // Klucz: znormalizowana ścieżka; wartość: (liczba maili, last_indexed).
        public Dictionary<string, KeyValuePair<long, long>> GetStoreStats()
        {
            // Keys are compared case-insensitively after AppConfig.Norm; stores with an empty path
            // are left out, and if two stores normalise to the same path the row read later wins.
            // The mail count comes from a correlated subquery per store.
            var stats = new Dictionary<string, KeyValuePair<long, long>>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = _c.CreateCommand())
            {
                cmd.CommandText = "SELECT s.path, s.last_indexed, (SELECT COUNT(*) FROM mails m WHERE m.store_key=s.store_key) FROM stores s";
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        string path = rd.IsDBNull(0) ? "" : rd.GetString(0);
                        long last = rd.IsDBNull(1) ? 0 : Convert.ToInt64(rd.GetValue(1));
                        long count = rd.IsDBNull(2) ? 0 : Convert.ToInt64(rd.GetValue(2));
                        if (path.Length > 0) stats[AppConfig.Norm(path)] = new KeyValuePair<long, long>(count, last);
                    }
                }
            }
            return stats;
        }

        public long CountMails() { using (var cmd = _c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM mails"; return Convert.ToInt64(cmd.ExecuteScalar()); } }

        private static List<Tok> Tokens(string input)
        {
            // Each match becomes a Tok from whichever alternative matched: groups 1-2 for single
            // quotes, 3-4 for double quotes, 5-6 for a bare word. Example: '-"big deal" memo'
            // yields a negative phrase 'big deal' and a plain word 'memo'.
            var toks = new List<Tok>();
            foreach (Match m in TokenRx.Matches(input))
            {
                var t = default(Tok);
                if (m.Groups[2].Success)
                {
                    t.Phrase = true;
                    t.Neg = m.Groups[1].Value == "-";
                    t.Text = m.Groups[2].Value;
                }
                else if (m.Groups[4].Success)
                {
                    t.Phrase = true;
                    t.Neg = m.Groups[3].Value == "-";
                    t.Text = m.Groups[4].Value;
                }
                else
                {
                    t.Phrase = false;
                    t.Neg = m.Groups[5].Value == "-";
                    t.Text = m.Groups[6].Value;
                }
                toks.Add(t);
            }
            return toks;
        }

        public static string BuildMatch(string input, SearchScope scope, List<string> negatives, List<int[]> postTokens = null)
        {
            // A blank query gives null, which Search treats as no hits; negatives and postTokens
            // are filled as side outputs.
            if (string.IsNullOrWhiteSpace(input)) return null;
            return BuildMatchTokens(Tokens(input), scope, negatives, postTokens);
        }

        private static string BuildMatchTokens(List<Tok> toks, SearchScope scope, List<string> negatives, List<int[]> postTokens)
        {
            // The three header scopes share the one 'header' FTS column; body and attachments each
            // have their own. prefix is set only when exactly one column is in scope, so single
            // words can carry a column filter.
            const SearchScope headerAll = SearchScope.Sender | SearchScope.Recipient | SearchScope.Subject;
            bool hdr = (scope & headerAll) != 0;
            bool body = (scope & SearchScope.Body) != 0;
            bool att = (scope & SearchScope.Attachments) != 0;
            int cols = (hdr ? 1 : 0) + (body ? 1 : 0) + (att ? 1 : 0);
            string prefix = null;
            if (cols == 1) prefix = hdr ? "header:" : body ? "body:" : "atts:";
            // Filtr po offsetach potrzebny, gdy kolumna FTS nie wyraża zakresu w całości.
            bool needPost = scope != 0 && (cols > 1 || (hdr && (scope & headerAll) != headerAll));

            // needPost is true when several columns are in scope, or when only part of the header
            // scope is wanted, e.g. Subject alone, since 'header:' would also match sender and
            // recipients. termPos counts the FTS terms emitted so far, matching the term numbers
            // offsets() reports.
            var parts = new List<string>();
            int termPos = 0;
            foreach (var t in toks)
            {
                // Tokens are normalised as in ExtractTerms; one that becomes empty, e.g. '!!!',
                // adds nothing.
                var s = NonWordRx.Replace(TextFold.Fold(t.Text), " ").Trim().ToLowerInvariant();
                if (s.Length == 0) continue;
                if (t.Neg)
                {
                    // Negative tokens never enter the MATCH string; they come back as quoted
                    // queries, with '*' for unquoted words, and Search excludes their docids
                    // without any column restriction.
                    if (negatives != null) negatives.Add("\"" + s + (t.Phrase ? "" : "*") + "\"");
                    continue;
                }
                var words = s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string star = t.Phrase ? "" : "*";
                // With no scope bits the term may match any column and is never post-checked.
                // Example: 'invoice' becomes '"invoice*"', a prefix query.
                if (scope == 0)
                {
                    parts.Add("\"" + s + star + "\"");
                }
                else if (words.Length == 1 && prefix != null && !needPost)
                {
                    // One word, one column, and that column covers the whole scope, e.g. Body
                    // alone: the column filter is exact, so no post-check. Example: 'report'
                    // becomes 'body:report*'.
                    parts.Add(prefix + words[0] + star);
                    termPos++;
                }
                else
                {
                    // These terms are post-checked. A single word with a prefix still narrows
                    // candidates, while phrases and multi-column scopes go quoted without a
                    // prefix; each records its first term number and word count. Example with
                    // Subject scope, 'hello "red car"': 'header:hello*' gets {0,1}, '"red car"'
                    // gets {1,2}, and termPos ends at 3.
                    if (words.Length == 1 && prefix != null) parts.Add(prefix + words[0] + star);
                    else parts.Add("\"" + s + star + "\"");
                    if (postTokens != null) postTokens.Add(new[] { termPos, words.Length });
                    termPos += words.Length;
                }
            }
            // Only negatives, or nothing usable, gives null; parts are joined with spaces, which
            // FTS4 reads as AND.
            if (parts.Count == 0) return null;
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// UTF-8 byte count of the folded text, because offsets() reports byte positions in the
        /// stored folded value; null or empty counts as 0.
        /// </summary>
        private static int Bytes(string x) => string.IsNullOrEmpty(x) ? 0 : Encoding.UTF8.GetByteCount(TextFold.Fold(x));
        private static List<int[]> HeaderSpans(string subj, string snd, string addr, string rcp)
        {
            // Rebuilds the byte layout Insert wrote for the header column as {start, end, role}
            // spans: subject gets 4, sender name and address 1. Example, if the parts fold to
            // themselves: subject 'Hi', sender 'Ann', address 'a@x' give [0,2) role 4, [3,6) role
            // 1, [7,10) role 1, and recipients start at byte 11.
            var spans = new List<int[]>();
            int pos = 0, n = Bytes(subj);
            spans.Add(new[] { pos, pos + n, 4 }); pos += n + 1;    // Subject
            n = Bytes(snd); spans.Add(new[] { pos, pos + n, 1 }); pos += n + 1;   // Sender
            n = Bytes(addr); spans.Add(new[] { pos, pos + n, 1 }); pos += n + 1;  // SenderAddr
            rcp = rcp ?? "";
            // Text before the first marker gets role 2; a To or Cc segment gets 2 and the other
            // markers 1, and each segment begins at its own marker. Example: 'To: bob From: amy'
            // gives a role-2 segment for 'To: bob ' and a role-1 segment for 'From: amy'.
            int segS = 0, role = 2;
            foreach (Match m in RcpMarkRx.Matches(rcp))
            {
                // Only non-empty segments get a span, so a marker at position 0 opens the first
                // segment without an empty span before it; each boundary's byte offset comes from
                // folding the prefix up to it.
                if (m.Index > segS) spans.Add(new[] { pos + Bytes(rcp.Substring(0, segS)), pos + Bytes(rcp.Substring(0, m.Index)), role });
                var kw = m.Groups[1].Value.ToLowerInvariant();
                role = (kw == "to" || kw == "cc") ? 2 : 1;
                segS = m.Index;
            }
            if (rcp.Length > segS) spans.Add(new[] { pos + Bytes(rcp.Substring(0, segS)), pos + Bytes(rcp), role });
            return spans;
        }

        // Pozycje z offsets() porównane z zakresem wyszukiwania.
        private static bool ScopeMatches(string offs, SearchScope scope, List<int[]> tokens,
            string subj, string snd, string addr, string rcp)
        {
            // No offsets string means no positional evidence, so the row is rejected. offsets()
            // lists four integers per match: column, query term number, byte offset and byte size;
            // the size is not used.
            if (string.IsNullOrEmpty(offs)) return false;
            var f = offs.Split(new[] { ' ' });
            List<int[]> spans = null;
            var termBits = new Dictionary<int, int>();
            for (int t = 0; t + 3 < f.Length; t += 4)
            {
                if (!(int.TryParse(f[t], out int col) && int.TryParse(f[t + 1], out int term) && int.TryParse(f[t + 2], out int off))) continue;
                // Column 1 (body) gives bit 8, column 2 (attachments) 16, and column 0 (header)
                // the role of the span holding the offset, or 0 on a separator. Spans are built
                // only when a header hit appears, and bits are ORed per term over all its
                // occurrences.
                int b = col == 1 ? 8 : (col == 2 ? 16 : 0);
                if (col != 1 && col != 2)
                {
                    if (spans == null) spans = HeaderSpans(subj, snd, addr, rcp);
                    foreach (var s in spans) if (off >= s[0] && off < s[1]) { b = s[2]; break; }
                }
                termBits.TryGetValue(term, out int cur);
                termBits[term] = cur | b;
            }
            // Every post-checked token must pass, and a missing word rejects the row. For a phrase
            // the bits of its words are ANDed, then ANDed with scope, so these bit values must
            // match the SearchScope flags. Example: a term seen only in the sender span has bits 1
            // and passes only if scope includes bit 1.
            foreach (var tok in tokens)
            {
                int comb = -1;
                for (int k = tok[0]; k < tok[0] + tok[1]; k++)
                {
                    if (!termBits.TryGetValue(k, out int c)) return false;
                    comb &= c;
                }
                if ((comb & (int)scope) == 0) return false;
            }
            return true;
        }

        public List<SearchHit> Search(string query, SearchScope scope, SortMode sort, int limit)
        {
            // postTokens is filled by BuildMatch; whether it is empty decides if offsets() is
            // selected and rows are checked in code.
            var hits = new List<SearchHit>();
            var negatives = new List<string>();
            var postTokens = new List<int[]>();
            string match = BuildMatch(query, scope, negatives, postTokens);
            bool needPost = postTokens.Count > 0;
            if (match == null) return hits;

            // Any sort mode other than Newest sorts ascending.
            string order = sort == SortMode.Newest ? "m.sent_utc DESC" : "m.sent_utc ASC";
            using (var cmd = _c.CreateCommand())
            {
                var sb = new StringBuilder();
                sb.Append(@"SELECT m.id, m.entry_id, m.store_key, m.folder_path, m.subject, m.sender,
                       m.recipients, m.sent_utc, m.att_names, s.path, m.unread, m.categories, m.flag,
                       m.importance, m.sender_addr" + (needPost ? ", offsets(mails_fts)" : "") + @"
                FROM mails_fts
                JOIN mails m ON m.id = mails_fts.docid
                LEFT JOIN stores s ON s.store_key = m.store_key
                WHERE mails_fts MATCH @q");
                // Each negative gets its own NOT IN subquery with parameters @n0, @n1 and so on,
                // so a mail containing any excluded term anywhere is dropped.
                for (int i = 0; i < negatives.Count; i++)
                {
                    sb.Append(" AND m.id NOT IN (SELECT docid FROM mails_fts WHERE mails_fts MATCH @n" + i + ")");
                    cmd.Parameters.AddWithValue("@n" + i, negatives[i]);
                }
                sb.Append(" ORDER BY " + order + " LIMIT @lim");
                cmd.CommandText = sb.ToString();
                cmd.Parameters.AddWithValue("@q", match);
                // With post-checking, SQL cannot know how many rows survive ScopeMatches, so LIMIT
                // is raised to 500000 and limit is enforced in the loop; otherwise LIMIT is the
                // final cap.
                cmd.Parameters.AddWithValue("@lim", needPost ? 500000 : limit);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // Column 15 exists only when offsets() was selected. The header parts are
                        // passed as subject, sender, address, recipients to mirror Insert's
                        // layout, and the limit check comes after the filter so only accepted rows
                        // count.
                        if (needPost && !ScopeMatches(Str(rd, 15), scope, postTokens,
                                Str(rd, 4), Str(rd, 5), Str(rd, 14), Str(rd, 6))) continue;
                        if (hits.Count >= limit) break;
                        hits.Add(new SearchHit
                        {
                            Id = rd.GetInt64(0),
                            EntryId = Str(rd, 1),
                            StoreKey = Str(rd, 2),
                            FolderPath = Str(rd, 3),
                            Subject = Str(rd, 4),
                            Sender = Str(rd, 5),
                            Recipients = Str(rd, 6),
                            SentUtc = rd.IsDBNull(7) ? 0 : rd.GetInt64(7),
                            AttNames = Str(rd, 8),
                            StorePath = Str(rd, 9),
                            Unread = rd.IsDBNull(10) ? -1 : Convert.ToInt32(rd.GetValue(10)),
                            Categories = Str(rd, 11),
                            Flag = rd.IsDBNull(12) ? -1 : Convert.ToInt32(rd.GetValue(12)),
                            Importance = rd.IsDBNull(13) ? -1 : Convert.ToInt32(rd.GetValue(13)),
                            SenderAddr = Str(rd, 14)
                        });
                    }
                }
            }
            return hits;
        }

        /// <summary>
        /// Reads any column as a string, with NULL as empty.
        /// </summary>
        private static string Str(IDataRecord r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i));

        public void Dispose()
        {
            // An open batch is committed rather than dropped. Each step is guarded on its own so
            // one failure does not stop the rest, and the null checks cover an Init that failed
            // before all commands were prepared.
            try { Commit(); } catch { }
            foreach (var c in new[] { _getLm, _getId, _insMail, _insFts, _delMail, _delFts })
                if (c != null) try { c.Dispose(); } catch { }
            try { _c.Close(); } catch { }
            try { _c.Dispose(); } catch { }
        }

        // ---------------------------------------------------------------
        // Składnia zapytań: pola (from:, to:, subject:, ...), AND/OR/NOT,
        // nawiasy, frazy w cudzysłowach, daty i hasattachments.
        // ---------------------------------------------------------------

        private static bool IsDateField(string f) => f == "received" || f == "sent" || f == "date";

        /// <summary>
        /// Expects i on an opening quote and returns the text up to the next quote, leaving i after
        /// it; without a closing quote it takes the rest. Example: at i=5 in 'from:"a b" x' it
        /// returns 'a b' with i at 10.
        /// </summary>
        private static string ReadQuoted(string s, ref int i)
        {
            i = i + 1;
            int start = i;
            while (i < s.Length && s[i] != '"') i++;
            string text = s.Substring(start, i - start);
            if (i < s.Length) i++;
            return text;
        }

        private static string ReadWord(string s, ref int i)
        {
            // Stops at whitespace, a parenthesis or a quote, which QLex handles as separate
            // tokens; a colon does not stop it, so 'from:bob' comes back whole.
            int start = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '(' && s[i] != ')' && s[i] != '"') i++;
            return s.Substring(start, i - start);
        }

        private static List<QTok> QLex(string s)
        {
            // Operators are recognised only in upper case, so 'and' is an ordinary search word.
            var toks = new List<QTok>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char ch = s[i];
                if (char.IsWhiteSpace(ch)) { i++; continue; }
                if (ch == '(') { toks.Add(new QTok { Kind = "(" }); i++; continue; }
                if (ch == ')') { toks.Add(new QTok { Kind = ")" }); i++; continue; }
                if (ch == '"') { toks.Add(new QTok { Kind = "phrase", Text = ReadQuoted(s, ref i), Phrase = true }); continue; }

                string word = ReadWord(s, ref i);
                if (word.Length == 0) { i++; continue; }
                int colon = word.IndexOf(':');
                // A field is recognised only when the text before the first colon is a known name;
                // it is lowercased, so 'From:' also works.
                if (colon > 0 && QFields.Contains(word.Substring(0, colon)))
                {
                    string field = word.Substring(0, colon).ToLowerInvariant();
                    string val = word.Substring(colon + 1);
                    bool quoted = false;
                    // For 'from: bob' or 'subject: "big deal"' the value comes from the next word
                    // or quoted text after skipping spaces (not tabs). A following parenthesis
                    // leaves it empty: Eval then ignores a text field, reads hasattachments as
                    // yes, and matches nothing for a date field.
                    if (val.Length == 0)
                    {
                        while (i < n && s[i] == ' ') i++;
                        if (i < n && s[i] == '"') { val = ReadQuoted(s, ref i); quoted = true; }
                        else if (i < n && s[i] != '(' && s[i] != ')') val = ReadWord(s, ref i);
                    }
                    if (val.Length == 0 && !quoted && i < n && s[i] == '"') { val = ReadQuoted(s, ref i); quoted = true; }
                    if (IsDateField(field) &&
                        (val.Equals("this", StringComparison.OrdinalIgnoreCase) || val.Equals("last", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Two-word date values: 'received:last week' becomes 'last week'. If the
                        // next word is not week, month or year, i is restored so that word is
                        // lexed as its own token.
                        int save = i;
                        while (i < n && s[i] == ' ') i++;
                        string unit = ReadWord(s, ref i).ToLowerInvariant();
                        if (unit == "week" || unit == "month" || unit == "year") val = val + " " + unit;
                        else i = save;
                    }
                    toks.Add(new QTok { Kind = "field", Field = field, Text = val, Phrase = quoted });
                }
                else if (word == "AND" || word == "OR" || word == "NOT")
                {
                    toks.Add(new QTok { Kind = "op", Text = word });
                }
                else
                {
                    toks.Add(new QTok { Kind = "word", Text = word });
                }
            }
            return toks;
        }

        private static QNode ParseQuery(string q)
        {
            if (string.IsNullOrWhiteSpace(q)) return null;
            // Null for a blank query; otherwise the root of the tree is always an 'and' node.
            return new QParser(QLex(q)).ParseAll();
        }

        public static List<string> ExtractTermsOutlook(string input)
        {
            // Highlight terms for the boolean syntax: text and field values, normalised as in
            // ExtractTerms, leaving out anything under NOT and hasattachments and date values.
            var terms = new List<string>();
            var root = ParseQuery(input);
            if (root != null) CollectTerms(root, terms);
            return terms;
        }

        private static void CollectTerms(QNode n, List<string> list)
        {
            // A 'not' node stops the descent, so excluded words are never highlighted; 'has' and
            // 'date' values are filters, not words.
            if (n.Kind == "not" || n.Kind == "has" || n.Kind == "date") return;
            if (n.Kind == "text" || n.Kind == "field")
            {
                var s = NonWordRx.Replace(TextFold.Fold(n.Text ?? ""), " ").Trim().ToLowerInvariant();
                if (s.Length >= 2 && !list.Contains(s)) list.Add(s);
                return;
            }
            foreach (var k in n.Kids) CollectTerms(k, list);
        }

        private HashSet<long> Universe()
        {
            // Loads every mail id into memory; Eval uses it as the complement base for a bare NOT
            // and for an AND made only of exclusions.
            var ids = new HashSet<long>();
            using (var cmd = _c.CreateCommand())
            {
                cmd.CommandText = "SELECT id FROM mails";
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) ids.Add(rd.GetInt64(0));
            }
            return ids;
        }

        private HashSet<long> LeafIds(string text, bool phrase, SearchScope scope)
        {
            // One text leaf reuses BuildMatchTokens with a single non-negative token, so MATCH
            // syntax and the scope post-check match Search. A null match, e.g. punctuation only,
            // returns null so the leaf does not constrain the result.
            var negatives = new List<string>();
            var postTokens = new List<int[]>();
            var toks = new List<Tok> { new Tok { Text = text ?? "", Phrase = phrase, Neg = false } };
            string match = BuildMatchTokens(toks, scope, negatives, postTokens);
            if (match == null) return null;

            var ids = new HashSet<long>();
            using (var cmd = _c.CreateCommand())
            {
                bool needPost = postTokens.Count > 0;
                // The join with offsets() is needed only for post-checking; otherwise docids come
                // straight from the FTS table. The post-check passes columns 1, 2, 4, 3 as
                // subject, sender, address, recipients.
                cmd.CommandText = needPost
                    ? "SELECT m.id, m.subject, m.sender, m.recipients, m.sender_addr, offsets(mails_fts) FROM mails_fts JOIN mails m ON m.id = mails_fts.docid WHERE mails_fts MATCH @q"
                    : "SELECT docid FROM mails_fts WHERE mails_fts MATCH @q";
                cmd.Parameters.AddWithValue("@q", match);
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        if (needPost && !ScopeMatches(Str(rd, 5), scope, postTokens, Str(rd, 1), Str(rd, 2), Str(rd, 4), Str(rd, 3))) continue;
                        ids.Add(rd.GetInt64(0));
                    }
                }
            }
            return ids;
        }

        private HashSet<long> IdsWhere(string sql, params object[] args)
        {
            var ids = new HashSet<long>();
            using (var cmd = _c.CreateCommand())
            {
                cmd.CommandText = sql;
                // Arguments are bound by position as @p0, @p1 and so on, so the SQL must name them
                // that way.
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) ids.Add(rd.GetInt64(0));
            }
            return ids;
        }

        // null = węzeł bez ograniczenia (nie zawęża wyniku).
        private HashSet<long> Eval(QNode n, SearchScope pill)
        {
            // Evaluates the tree bottom-up into sets of mail ids; pill is the scope for free text,
            // while field nodes use the scope of their field and ignore pill.
            switch (n.Kind)
            {
                case "text":
                    return LeafIds(n.Text, n.Phrase, pill);
                case "field":
                {
                    // An empty field value does not narrow the result.
                    if (string.IsNullOrWhiteSpace(n.Text)) return null;
                    SearchScope fieldScope;
                    switch (n.Field)
                    {
                        case "from": fieldScope = SearchScope.Sender; break;
                        case "to":
                        case "cc": fieldScope = SearchScope.Recipient; break;
                        case "subject": fieldScope = SearchScope.Subject; break;
                        case "body": fieldScope = SearchScope.Body; break;
                        // The remaining names, 'attachment', 'attachments' and 'filename', search
                        // attachments; 'to' and 'cc' share the recipient scope.
                        default: fieldScope = SearchScope.Attachments; break;
                    }
                    return LeafIds(n.Text, n.Phrase, fieldScope);
                }
                case "has":
                {
                    var v = (n.Text ?? "").Trim().ToLowerInvariant();
                    // An empty value counts as yes, so 'hasattachments:' alone selects mails with
                    // attachments; an unknown value matches nothing, and a NULL att_count counts
                    // as none.
                    bool yes = v == "yes" || v == "true" || v == "tak" || v == "1" || v == "";
                    bool no = v == "no" || v == "false" || v == "nie" || v == "0";
                    if (!yes && !no) return new HashSet<long>();
                    return IdsWhere(yes
                        ? "SELECT id FROM mails WHERE att_count > 0"
                        : "SELECT id FROM mails WHERE att_count IS NULL OR att_count = 0");
                }
                case "date":
                {
                    long lo, hi;
                    // Dates resolve against the local current time; an unparseable value matches
                    // nothing instead of being ignored. The range is half-open on sent_utc.
                    if (!ParseDateExpr(n.Text, DateTime.Now, out lo, out hi)) return new HashSet<long>();
                    return IdsWhere("SELECT id FROM mails WHERE sent_utc >= @p0 AND sent_utc < @p1", lo, hi);
                }
                case "not":
                {
                    // NOT over an unconstrained operand stays unconstrained; otherwise it is the
                    // complement against all ids, e.g. 'NOT draft' alone returns every mail
                    // without 'draft'.
                    var inner = n.Kids.Count > 0 ? Eval(n.Kids[0], pill) : null;
                    if (inner == null) return null;
                    var all = Universe();
                    all.ExceptWith(inner);
                    return all;
                }
                case "or":
                {
                    // Union of the constraining children; if none constrains, the OR is null as
                    // well.
                    HashSet<long> union = null;
                    foreach (var k in n.Kids)
                    {
                        var ids = Eval(k, pill);
                        if (ids == null) continue;
                        if (union == null) union = new HashSet<long>(ids);
                        else union.UnionWith(ids);
                    }
                    return union;
                }
                default:
                {
                    // AND, which also covers the root and empty nodes. Direct NOT children are not
                    // complemented; their operands are subtracted at the end, so Universe is
                    // loaded only when no positive set exists. Example: 'invoice NOT draft' gives
                    // ids(invoice) minus ids(draft).
                    var sets = new List<HashSet<long>>();
                    var excluded = new List<QNode>();
                    foreach (var k in n.Kids)
                    {
                        if (k.Kind == "not" && k.Kids.Count > 0)
                        {
                            excluded.Add(k.Kids[0]);
                        }
                        else
                        {
                            var ids = Eval(k, pill);
                            if (ids != null) sets.Add(ids);
                        }
                    }
                    // An AND without constraining children, such as an empty group '()', is
                    // unconstrained.
                    if (sets.Count == 0 && excluded.Count == 0) return null;

                    HashSet<long> result;
                    if (sets.Count == 0)
                    {
                        // Only exclusions: start from every mail and subtract.
                        result = Universe();
                    }
                    else
                    {
                        // Intersecting from the smallest set keeps the working set small, and the
                        // loop stops once it is empty.
                        sets.Sort((a, b) => a.Count.CompareTo(b.Count));
                        result = new HashSet<long>(sets[0]);
                        for (int i = 1; i < sets.Count && result.Count > 0; i++) result.IntersectWith(sets[i]);
                    }
                    foreach (var x in excluded)
                    {
                        var ids = Eval(x, pill);
                        // An excluded operand that constrains nothing removes nothing.
                        if (ids != null) result.ExceptWith(ids);
                    }
                    return result;
                }
            }
        }

        private static bool ParseDatePeriod(string v, DateTime now, out DateTime dFrom, out DateTime dTo)
        {
            dFrom = DateTime.MinValue;
            dTo = DateTime.MinValue;
            v = (v ?? "").Trim().ToLowerInvariant();
            // weekStart is Monday: ((int)DayOfWeek + 6) % 7 counts days since Monday, so Wednesday
            // (3) gives 2 and Sunday (0) gives 6. Every period is half-open [dFrom, dTo) in local
            // time, and the Polish words are accepted alongside the English ones.
            var today = now.Date;
            var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            switch (v)
            {
                case "today":
                case "dzisiaj":
                case "dzis":
                case "dziś":
                    dFrom = today; dTo = today.AddDays(1); return true;
                case "wczoraj":
                case "yesterday":
                    dFrom = today.AddDays(-1); dTo = today; return true;
                case "this week":
                    dFrom = weekStart; dTo = weekStart.AddDays(7); return true;
                case "last week":
                    dFrom = weekStart.AddDays(-7); dTo = weekStart; return true;
                case "this month":
                    dFrom = new DateTime(today.Year, today.Month, 1); dTo = dFrom.AddMonths(1); return true;
                case "last month":
                    dTo = new DateTime(today.Year, today.Month, 1); dFrom = dTo.AddMonths(-1); return true;
                case "this year":
                    dFrom = new DateTime(today.Year, 1, 1); dTo = dFrom.AddYears(1); return true;
                case "last year":
                    dTo = new DateTime(today.Year, 1, 1); dFrom = dTo.AddYears(-1); return true;
            }

            var inv = CultureInfo.InvariantCulture;
            int year;
            // A bare four-digit year from 1900 to 2999 means the whole year; it is tested before
            // the exact formats, so '2024' never reaches them.
            if (v.Length == 4 && int.TryParse(v, NumberStyles.None, inv, out year) && year >= 1900 && year <= 2999)
            {
                dFrom = new DateTime(year, 1, 1);
                dTo = dFrom.AddYears(1);
                return true;
            }
            DateTime parsed;
            // Month formats are tried before day formats, with the invariant culture, so the
            // format strings alone decide where day and month sit.
            if (DateTime.TryParseExact(v, new[] { "yyyy-MM", "yyyy/MM", "MM.yyyy", "MM-yyyy" }, inv, DateTimeStyles.None, out parsed))
            {
                dFrom = new DateTime(parsed.Year, parsed.Month, 1);
                dTo = dFrom.AddMonths(1);
                return true;
            }
            // Example: '05.03.2024' matches dd.MM.yyyy and gives 5 March 2024 00:00 up to 6 March
            // 00:00; d.M.yyyy also accepts '5.3.2024'.
            if (DateTime.TryParseExact(v, new[] { "yyyy-MM-dd", "yyyy/MM/dd", "dd.MM.yyyy", "dd-MM-yyyy", "dd/MM/yyyy", "d.M.yyyy", "yyyyMMdd" }, inv, DateTimeStyles.None, out parsed))
            {
                dFrom = parsed.Date;
                dTo = parsed.Date.AddDays(1);
                return true;
            }
            return false;
        }

        // Zakres [lo, hi) w sekundach uniksowych; obsługuje "a..b", ">=", "<=", ">", "<".
        private static bool ParseDateExpr(string v, DateTime now, out long lo, out long hi)
        {
            // Without an operator the value is one period; lo 0 and hi long.MaxValue stand for
            // open ends.
            lo = 0;
            hi = long.MaxValue;
            v = (v ?? "").Trim();
            if (v.Length == 0) return false;

            DateTime from, to, aFrom, aTo, bFrom, bTo;
            int sep = v.IndexOf("..", StringComparison.Ordinal);
            // sep > 0 keeps a value starting with '..' from being a range. A range runs from the
            // start of the left period to the end of the right: '2023..2024' gives 2023-01-01 up
            // to 2025-01-01.
            if (sep > 0)
            {
                if (!ParseDatePeriod(v.Substring(0, sep), now, out aFrom, out aTo) ||
                    !ParseDatePeriod(v.Substring(sep + 2), now, out bFrom, out bTo)) return false;
                from = aFrom; to = bTo;
            }
            else if (v.StartsWith(">="))
            {
                // '>=' and '<=' are tested before '>' and '<'; the reverse order would send
                // '>=2024' to the '>' branch as '=2024', which fails to parse.
                if (!ParseDatePeriod(v.Substring(2), now, out aFrom, out aTo)) return false;
                from = aFrom; to = DateTime.MaxValue;
            }
            else if (v.StartsWith("<="))
            {
                if (!ParseDatePeriod(v.Substring(2), now, out aFrom, out aTo)) return false;
                from = DateTime.MinValue; to = aTo;
            }
            else if (v.StartsWith(">"))
            {
                // Strict bounds exclude the whole named period: '>2024' starts at 2025-01-01 and
                // '<2024' ends at 2024-01-01, while '<=2024' ends at 2025-01-01.
                if (!ParseDatePeriod(v.Substring(1), now, out aFrom, out aTo)) return false;
                from = aTo; to = DateTime.MaxValue;
            }
            else if (v.StartsWith("<"))
            {
                if (!ParseDatePeriod(v.Substring(1), now, out aFrom, out aTo)) return false;
                from = DateTime.MinValue; to = aFrom;
            }
            else if (!ParseDatePeriod(v, now, out from, out to))
            {
                return false;
            }
            // The MinValue and MaxValue sentinels become 0 and long.MaxValue instead of being
            // converted.
            lo = from == DateTime.MinValue ? 0 : ToUnix(from);
            hi = to == DateTime.MaxValue ? long.MaxValue : ToUnix(to);
            return true;
        }

        private static long ToUnix(DateTime local)
        {
            // Treats the value as local time and returns Unix seconds; if the conversion throws, 0
            // is returned.
            try { return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToUnixTimeSeconds(); }
            catch { return 0; }
        }

        private static SearchHit ReadHit(IDataRecord r)
        {
            // Maps a row of the 15-column hit SELECT as Search does inline; NULL unread, flag and
            // importance become -1, and SenderAddr is read only when column 14 exists.
            return new SearchHit
            {
                Id = r.GetInt64(0),
                EntryId = Str(r, 1),
                StoreKey = Str(r, 2),
                FolderPath = Str(r, 3),
                Subject = Str(r, 4),
                Sender = Str(r, 5),
                Recipients = Str(r, 6),
                SentUtc = r.IsDBNull(7) ? 0 : r.GetInt64(7),
                AttNames = Str(r, 8),
                StorePath = Str(r, 9),
                Unread = r.IsDBNull(10) ? -1 : Convert.ToInt32(r.GetValue(10)),
                Categories = Str(r, 11),
                Flag = r.IsDBNull(12) ? -1 : Convert.ToInt32(r.GetValue(12)),
                Importance = r.IsDBNull(13) ? -1 : Convert.ToInt32(r.GetValue(13)),
                SenderAddr = r.FieldCount > 14 ? Str(r, 14) : ""
            };
        }

        public List<SearchHit> SearchOutlook(string query, SearchScope pill, SortMode sort, int limit)
        {
            var hits = new List<SearchHit>();
            var root = ParseQuery(query);
            if (root == null) return hits;
            // A null result means the query constrains nothing, e.g. 'AND' alone, which gives no
            // hits rather than the whole index.
            var matched = Eval(root, pill);
            if (matched == null || matched.Count == 0) return hits;

            var ordered = new List<long>();
            using (var cmd = _c.CreateCommand())
            {
                // Ordering comes from scanning mail ids by sent_utc and keeping matched ones until
                // limit is reached, so the scan may pass many rows before it stops.
                cmd.CommandText = "SELECT id FROM mails ORDER BY sent_utc " + (sort == SortMode.Newest ? "DESC" : "ASC");
                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        long id = rd.GetInt64(0);
                        if (!matched.Contains(id)) continue;
                        ordered.Add(id);
                        if (ordered.Count >= limit) break;
                    }
                }
            }

            var byId = new Dictionary<long, SearchHit>();
            // Rows are fetched in batches of up to 400 ids written as invariant-culture integers,
            // so the IN list holds only digits and commas. Example: 950 ids take batches of 400,
            // 400 and 150.
            for (int start = 0; start < ordered.Count; start += 400)
            {
                int count = Math.Min(400, ordered.Count - start);
                var idList = new StringBuilder();
                for (int j = 0; j < count; j++)
                {
                    if (j > 0) idList.Append(',');
                    idList.Append(ordered[start + j].ToString(CultureInfo.InvariantCulture));
                }
                using (var cmd = _c.CreateCommand())
                {
                    cmd.CommandText = "SELECT m.id, m.entry_id, m.store_key, m.folder_path, m.subject, m.sender, m.recipients, m.sent_utc, m.att_names, s.path, m.unread, m.categories, m.flag, m.importance, m.sender_addr FROM mails m LEFT JOIN stores s ON s.store_key = m.store_key WHERE m.id IN (" + idList + ")";
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var hit = ReadHit(rd);
                            byId[hit.Id] = hit;
                        }
                    }
                }
            }

            // IN gives no guaranteed row order, so hits are rebuilt in the order of ordered; an id
            // whose row is gone by the second query is skipped.
            foreach (var id in ordered)
            {
                SearchHit hit;
                if (byId.TryGetValue(id, out hit)) hits.Add(hit);
            }
            return hits;
        }

        /// <summary>
        /// Query tree node: 'and', 'or' and 'not' use Kids; 'text', 'field', 'has' and 'date' are
        /// leaves with Text, and the last three also carry Field.
        /// </summary>
        private sealed class QNode
        {
            public string Kind;
            public string Text;
            public string Field;
            public bool Phrase;
            public List<QNode> Kids = new List<QNode>();
        }

        /// <summary>
        /// Recursive descent with _p as the shared cursor. Precedence from lowest: OR, then AND
        /// (explicit or by juxtaposition), then NOT, then primaries. Example: 'a OR b c' parses as
        /// or(and[a], and[b, c]).
        /// </summary>
        private sealed class QParser
        {
            private readonly List<QTok> _t;
            private int _p;

            public QParser(List<QTok> t)
            {
                _t = t;
            }

            private bool IsOp(string op) => _p < _t.Count && _t[_p].Kind == "op" && _t[_p].Text == op;

            /// <summary>
            /// Parses until every token is used, skipping a stray ')' at top level; the _p ==
            /// before check forces progress when a step consumed nothing. Example: 'a ) b' gives a
            /// root with children for a and b.
            /// </summary>
            public QNode ParseAll()
            {
                var root = new QNode { Kind = "and" };
                while (_p < _t.Count)
                {
                    int before = _p;
                    root.Kids.Add(ParseOr());
                    if (_p < _t.Count && _t[_p].Kind == ")") _p++;
                    if (_p == before) _p++;
                }
                return root;
            }

            private QNode ParseOr()
            {
                var first = ParseAnd();
                // Without OR the AND node is returned as is; a trailing OR adds an empty 'and'
                // child, which Eval treats as unconstrained.
                if (!IsOp("OR")) return first;
                var or = new QNode { Kind = "or" };
                or.Kids.Add(first);
                while (IsOp("OR"))
                {
                    _p++;
                    or.Kids.Add(ParseAnd());
                }
                return or;
            }

            private QNode ParseAnd()
            {
                var and = new QNode { Kind = "and" };
                while (_p < _t.Count)
                {
                    // Stops at ')' or OR, leaving them to the caller; an explicit AND is just
                    // skipped, so 'a AND b' equals 'a b'.
                    if (_t[_p].Kind == ")" || IsOp("OR")) break;
                    if (IsOp("AND")) _p++;
                    else and.Kids.Add(ParseUnary());
                }
                return and;
            }

            private QNode ParseUnary()
            {
                if (IsOp("NOT"))
                {
                    // NOT binds to the next unary only, so 'NOT a b' is and[not(a), b], and 'NOT
                    // NOT a' nests.
                    _p++;
                    var not = new QNode { Kind = "not" };
                    not.Kids.Add(ParseUnary());
                    return not;
                }
                return ParsePrimary();
            }

            private QNode ParsePrimary()
            {
                // At the end of the tokens, and for an unusable token, an empty 'and' comes back,
                // which Eval reads as unconstrained.
                if (_p >= _t.Count) return new QNode { Kind = "and" };
                var tok = _t[_p++];
                if (tok.Kind == "(")
                {
                    // A missing ')' is tolerated: the group then ends at the end of input.
                    var inner = ParseOr();
                    if (_p < _t.Count && _t[_p].Kind == ")") _p++;
                    return inner;
                }
                if (tok.Kind == "word" || tok.Kind == "phrase")
                    return new QNode { Kind = "text", Text = tok.Text, Phrase = tok.Kind == "phrase" };
                if (tok.Kind == "field")
                {
                    // hasattachments and date fields get their own node kinds so Eval and
                    // CollectTerms treat them as filters, not text.
                    if (tok.Field == "hasattachments")
                        return new QNode { Kind = "has", Field = tok.Field, Text = tok.Text };
                    if (IsDateField(tok.Field))
                        return new QNode { Kind = "date", Field = tok.Field, Text = tok.Text };
                    return new QNode { Kind = "field", Field = tok.Field, Text = tok.Text, Phrase = tok.Phrase };
                }
                return new QNode { Kind = "and" };
            }
        }

        /// <summary>
        /// Field is set only for 'field' tokens; Phrase marks quoted values.
        /// </summary>
        private struct QTok
        {
            public string Kind;
            public string Text;
            public string Field;
            public bool Phrase;
        }
    }
}
