namespace PstSearch.Core
{
    /// <summary>Jeden mail do indeksu. Unread i Flag: -1 = nieznane.</summary>
    public sealed class MailRecord
    {
        public string EntryId, StoreKey, FolderPath, Subject, Sender, SenderAddr, Recipients;
        public long SentUtc, LastMod;
        public string AttNames, AttText, MsgId, Categories, Body;
        public int AttCount, Importance = 1;
        public int Unread = -1, Flag = -1;
    }

    /// <summary>Trafienie wyszukiwania (wiersz mails + sciezka pliku PST).</summary>
    public sealed class SearchHit
    {
        public long Id, SentUtc;
        public string EntryId, StoreKey, FolderPath, Subject, Sender, SenderAddr, Recipients, AttNames, StorePath, Categories;
        public int Unread, Flag, Importance;
    }
}
