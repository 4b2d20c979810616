/*
 * Holds the application's version constant and the shared enums for search-scope flags, result
 * sort order and update-check outcomes.
 */
using System;

namespace PstSearch.Core
{
    public static class AppInfo
    {
        public const string Version = "v20261202-94";
    }

    [Flags]
    public enum SearchScope
    {
        All         = 0,
        Sender      = 1,
        Recipient   = 2,
        Subject     = 4,
        Body        = 8,
        Attachments = 16
    }

    public enum SortMode { Newest, Oldest }
    public enum UpdateResult { UpToDate, Available, Failed }
}
