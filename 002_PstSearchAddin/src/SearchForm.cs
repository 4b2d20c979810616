using Outlook = Microsoft.Office.Interop.Outlook;

using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace PstSearch.Addin
{
    internal sealed class MailPreview
    {
        /// <summary>
        /// Preview text of one message; Categories holds the item's category text as a single
        /// string, split into names elsewhere if needed.
        /// </summary>
        public string Subject, From, To, Cc, Date, Categories, Body;
        public string ToDisp, CcDisp;
        public bool Unread;
        public int Flag, Importance;
        /// <summary>
        /// Lists start empty, never null, so callers can add or enumerate without checks.
        /// </summary>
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
        /// Ticks of the last modification, comparable to detect a changed item.
        /// </summary>
        public long LastModTicks;  // LastModificationTime.Ticks
    }

    /// <summary>
    /// Colour is an int code paired with the category name.
    /// </summary>
    internal sealed class CategoryInfo
    {
        public string Name;
        public int Color;
    }
}
