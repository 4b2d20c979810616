// Stand-in for Outlook's object model (no Outlook here) - not Outlook itself.
// Mail items, attachments, recipients and address entries over one item of a store file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    internal interface IItem
    {
        string EntryID { get; }
        string Subject { get; }
        MAPIFolder Parent { get; }
    }

    public class MailItem : IItem
    {
        // Outlook's "no date" value.
        internal static readonly DateTime None = new DateTime(4501, 1, 1);
        private readonly Folder _folder;
        private readonly string _local;
        internal readonly Dictionary<string, object> D;
        private readonly HashSet<string> _dirty = new HashSet<string>();
        private Attachments _atts;

        internal MailItem(Folder folder, Dictionary<string, object> d, string localId)
        {
            _folder = folder; _local = localId;
            D = new Dictionary<string, object>(d);   // own copy: unsaved changes stay in this object
        }

        private string S(string k) { return Json.Str(D, k) ?? ""; }
        private void Set(string k, object v) { D[k] = v; _dirty.Add(k); }

        private DateTime Date(params string[] keys)
        {
            DateTimeOffset o;
            foreach (string k in keys)
                if (DateTimeOffset.TryParse(S(k), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out o)) return o.LocalDateTime;
            return None;
        }

        // Store key (40 hex) + item id; "" for an item that is in no store.
        public string EntryID { get { return _folder == null ? "" : _folder.StoreID + _local; } }
        public string MessageClass { get { return Json.Str(D, "class") ?? "IPM.Note"; } }
        public MAPIFolder Parent { get { return _folder; } }

        public string Subject { get { return S("subject"); } set { Set("subject", value ?? ""); } }
        public string SenderName { get { return S("sender_name").Length > 0 ? S("sender_name") : S("sender_email"); } }
        public string SenderEmailAddress { get { return S("sender_email"); } }
        public string SenderEmailType { get { string a = S("sender_email"); return a.IndexOf('@') > 0 ? "SMTP" : (a.Length > 0 ? "EX" : ""); } }
        // Display names joined by "; " (as Outlook); the addresses are in Recipients.
        public string To { get { return Names("to"); } set { Set("to", value ?? ""); } }
        public string CC { get { return Names("cc"); } set { Set("cc", value ?? ""); } }

        public DateTime ReceivedTime { get { return Date("received"); } }
        public DateTime SentOn { get { return Date("sent"); } }
        public DateTime CreationTime { get { return Date("received", "sent"); } }
        public DateTime LastModificationTime { get { return Date("modified", "received", "sent"); } }

        public string Body { get { return S("body"); } set { Set("body", value ?? ""); } }
        public string HTMLBody { get { return S("html"); } set { Set("html", value ?? ""); } }
        public bool UnRead { get { return Json.Bool(D, "unread"); } set { Set("unread", value); } }
        public string Categories { get { return S("categories"); } set { Set("categories", value ?? ""); } }
        public OlFlagStatus FlagStatus { get { return (OlFlagStatus)Json.Int(D, "flag", 0); } set { Set("flag", (int)value); } }
        public OlImportance Importance { get { return (OlImportance)Json.Int(D, "importance", 1); } set { Set("importance", (int)value); } }

        public Attachments Attachments
        {
            get
            {
                if (_atts == null)
                {
                    var l = new List<Attachment>();
                    foreach (var a in Json.List(D, "attachments"))
                    {
                        byte[] data;
                        try { data = Convert.FromBase64String(Json.Str(a, "data") ?? ""); } catch { data = new byte[0]; }
                        l.Add(new Attachment(Json.Str(a, "name") ?? "", data, (OlAttachmentType)Json.Int(a, "type", 1)));
                    }
                    _atts = new Attachments(l);
                }
                return _atts;
            }
        }

        public Recipients Recipients
        {
            get
            {
                // Only the To and Cc strings are parsed here, so a Bcc recipient never appears,
                // whereas Outlook's collection also holds Bcc recipients.
                var l = Recipient.Parse(S("to"), 1);
                l.AddRange(Recipient.Parse(S("cc"), 2));
                return new Recipients(l);
            }
        }

        // Headers (0x007D001F/1E) and sender SMTP (0x5D01001F, 0x5D02001F).
        public PropertyAccessor PropertyAccessor
        {
            get
            {
                return new PropertyAccessor(t =>
                {
                    if (t == "007D001F" || t == "007D001E") return S("headers");
                    if (t == "5D01001F" || t == "5D02001F") return SenderEmailType == "SMTP" ? SenderEmailAddress : null;
                    return null;
                });
            }
        }

        public AddressEntry Sender
        {
            get { return SenderName.Length == 0 ? null : new AddressEntry(SenderName, SenderEmailAddress); }
        }

        // Writes the changed fields (and modified = now) into the store file, read afresh.
        public void Save()
        {
            Set("modified", DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture));
            // An item in no store (one from CreateItem, Reply, ReplyAll or Forward) is written
            // nowhere here and only has its changed fields forgotten, whereas Outlook saves such a
            // new item to the Drafts folder.
            if (_folder != null)
            {
                var keys = new List<string>(_dirty);
                _folder.St.UpdateItem(_local, it => { foreach (string k in keys) it[k] = D[k]; });
            }
            _dirty.Clear();
        }

        public MailItem Reply() { return Compose("RE: ", SenderRaw(), "", false); }

        public MailItem ReplyAll()
        {
            string to = SenderRaw(), more = S("to");
            if (more.Length > 0) to = to.Length > 0 ? to + "; " + more : more;
            return Compose("RE: ", to, S("cc"), false);
        }

        public MailItem Forward() { return Compose("FW: ", "", "", true); }

        // Prints what Outlook would open: Outlook: display 'RE: Faktura' to jan@firma.pl [attachments: a.pdf]
        // (a stored item: "from" its sender).
        public void Display(object Modal = null)
        {
            // Modal is ignored and no window opens here; Outlook shows the item in an inspector
            // window.
            string s = "Outlook: display '" + Subject + "'";
            if (_folder != null && SenderName.Length > 0) s += " from " + (SenderEmailAddress.Length > 0 ? SenderEmailAddress : SenderName);
            else if (Recipients.Count > 0) s += " to " + string.Join("; ", Recipients.L.ConvertAll(r => r.Address.Length > 0 ? r.Address : r.Name));
            if (Attachments.Count > 0) s += " [attachments: " + string.Join(", ", Attachments.L.ConvertAll(a => a.FileName)) + "]";
            Console.WriteLine(s);
        }

        private string Names(string k) { return string.Join("; ", Recipient.Parse(S(k), 0).ConvertAll(r => r.Name)); }

        private string SenderRaw()
        {
            string n = S("sender_name"), a = S("sender_email");
            return a.IndexOf('@') < 0 ? n : (n.Length == 0 || n == a ? a : n + " <" + a + ">");
        }

        private MailItem Compose(string prefix, string to, string cc, bool keepAttachments)
        {
            string subj = Subject;
            if (!subj.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) subj = prefix + subj;
            string sent = ReceivedTime != None ? ReceivedTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "";
            var d = new Dictionary<string, object>
            {
                { "class", "IPM.Note" }, { "subject", subj }, { "to", to }, { "cc", cc },
                { "body", "\r\n\r\n-----Original Message-----\r\nFrom: " + SenderRaw() + "\r\nSent: " + sent
                          + "\r\nTo: " + S("to") + (S("cc").Length > 0 ? "\r\nCc: " + S("cc") : "")
                          + "\r\nSubject: " + Subject + "\r\n\r\n" + Body }
            };
            var m = new MailItem(null, d, "");
            if (keepAttachments) m._atts = new Attachments(Attachments.L);
            return m;
        }
    }

    // What GetItemFromID returns for items that are not IPM.Note (posts, meetings ...).
    internal sealed class OtherItem : IItem
    {
        private readonly MailItem _m;
        internal OtherItem(MailItem m) { _m = m; }
        public string EntryID { get { return _m.EntryID; } }
        public string MessageClass { get { return _m.MessageClass; } }
        public string Subject { get { return _m.Subject; } }
        public MAPIFolder Parent { get { return _m.Parent; } }
        public void Display(object Modal = null) { Console.WriteLine("Outlook: display '" + Subject + "' (" + MessageClass + ")"); }
    }

    public sealed class Attachments : OlCollection<Attachment>
    {
        internal Attachments(IEnumerable<Attachment> l) : base(l) { }

        // Embeds an item (Connect attaches mails to a forward); SaveAsFile then writes its subject and body.
        public Attachment Add(object Source, object Type = null, object Position = null, object DisplayName = null)
        {
            // Type, Position and DisplayName are ignored here, and a file path as Source is
            // refused, whereas Outlook also attaches a file given by its path and uses DisplayName
            // for the attachment's name.
            var it = Source as IItem;
            if (it == null) throw Err.Fail("The stand-in attaches items only.");
            string name = Regex.Replace(it.Subject, @"[\\/:*?""<>|]", "_");
            var a = new Attachment((name.Length > 0 ? name : "Untitled") + ".msg", Encoding.UTF8.GetBytes(
                "Subject: " + it.Subject + "\r\n\r\n" + (Source is MailItem ? ((MailItem)Source).Body : "")), OlAttachmentType.olEmbeddeditem);
            L.Add(a);
            return a;
        }
    }

    public class Attachment
    {
        private readonly byte[] _data;
        internal Attachment(string name, byte[] data, OlAttachmentType type) { FileName = name; _data = data; Type = type; }

        public string FileName { get; private set; }
        public OlAttachmentType Type { get; private set; }
        public int Size { get { return _data.Length; } }
        public void SaveAsFile(string Path) { System.IO.File.WriteAllBytes(Path, _data); }
    }

    public sealed class Recipients : OlCollection<Recipient>
    {
        internal Recipients(IEnumerable<Recipient> l) : base(l) { }
    }

    public class Recipient
    {
        internal Recipient(string name, string address, int type) { Name = name; Address = address; Type = type; }

        public string Name { get; private set; }
        public string Address { get; private set; }
        // OlMailRecipientType as int: 1 To, 2 Cc.
        public int Type { get; private set; }
        // PR_SMTP_ADDRESS (0x39FE001E/1F).
        public PropertyAccessor PropertyAccessor { get { return new PropertyAccessor(t => PropertyAccessor.Smtp(t, Address)); } }

        private static readonly Regex Angle = new Regex(@"^(.*?)\s*<([^<>]*)>$");

        // "Jan Kowalski <jan@firma.pl>; anna@x.pl; Biuro" -> recipients.
        internal static List<Recipient> Parse(string s, int type)
        {
            var l = new List<Recipient>();
            foreach (string part in (s ?? "").Split(';'))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                Match m = Angle.Match(p);
                if (m.Success)
                {
                    string name = m.Groups[1].Value.Trim().Trim('"', '\'').Trim(), addr = m.Groups[2].Value.Trim();
                    l.Add(new Recipient(name.Length > 0 ? name : addr, addr, type));
                }
                else l.Add(new Recipient(p, p.IndexOf('@') > 0 ? p : "", type));
            }
            return l;
        }
    }

    public class AddressEntry
    {
        internal AddressEntry(string name, string address) { Name = name; Address = address ?? ""; }

        public string Name { get; private set; }
        public string Address { get; private set; }
        public PropertyAccessor PropertyAccessor { get { return new PropertyAccessor(t => PropertyAccessor.Smtp(t, Address)); } }

        // null for SMTP senders; for Exchange (X.500) senders an entry without SMTP address (no directory here).
        public ExchangeUser GetExchangeUser() { return Address.IndexOf('@') > 0 ? null : new ExchangeUser(); }
    }

    public class ExchangeUser
    {
        internal ExchangeUser() { PrimarySmtpAddress = ""; }
        public string PrimarySmtpAddress { get; private set; }
    }
}
