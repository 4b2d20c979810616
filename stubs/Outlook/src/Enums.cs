// Stand-in for Outlook's object model (no Outlook here) - not Outlook itself.
// The enums carry Outlook's real numeric values.
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3, olJournalItem = 4, olNoteItem = 5, olPostItem = 6, olDistributionListItem = 7, olMobileItemSMS = 11, olMobileItemMMS = 12 }
    public enum OlStoreType { olStoreDefault = 1, olStoreUnicode = 2, olStoreANSI = 3 }
    public enum OlAttachmentType { olByValue = 1, olByReference = 4, olEmbeddeditem = 5, olOLE = 6 }
    public enum OlFlagStatus { olNoFlag = 0, olFlagComplete = 1, olFlagMarked = 2 }
    public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
    public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }
    public enum OlWindowState { olMaximizedWindow = 0, olMinimizedWindow = 1, olNormalWindow = 2 }
    public enum OlViewType { olTableView = 0, olCardView = 1, olCalendarView = 2, olIconView = 3, olTimelineView = 4, olBusinessCardView = 5, olDailyTaskListView = 6, olPeopleView = 7 }
    public enum OlCategoryColor
    {
        /// <summary>
        /// Red to DarkMaroon are numbered 0 to 24 here, whereas Outlook numbers them 1 to 25, with
        /// None at -1.
        /// </summary>
        olCategoryColorNone = -1, olCategoryColorRed = 0, olCategoryColorOrange = 1, olCategoryColorPeach = 2,
        olCategoryColorYellow = 3, olCategoryColorGreen = 4, olCategoryColorTeal = 5, olCategoryColorOlive = 6,
        olCategoryColorBlue = 7, olCategoryColorPurple = 8, olCategoryColorMaroon = 9, olCategoryColorSteel = 10,
        olCategoryColorDarkSteel = 11, olCategoryColorGray = 12, olCategoryColorDarkGray = 13, olCategoryColorBlack = 14,
        olCategoryColorDarkRed = 15, olCategoryColorDarkOrange = 16, olCategoryColorDarkPeach = 17, olCategoryColorDarkYellow = 18,
        olCategoryColorDarkGreen = 19, olCategoryColorDarkTeal = 20, olCategoryColorDarkOlive = 21, olCategoryColorDarkBlue = 22,
        olCategoryColorDarkPurple = 23, olCategoryColorDarkMaroon = 24
    }
}
