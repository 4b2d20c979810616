/*
 * Holds license state: trial flag, license type, seat counts, UTC expiry and days remaining.
 */
using System;

namespace PstSearch.Core.Licensing
{
    public sealed class LicenseInfo
    {
        public bool IsTrial;
        public string Type = "";
        public int Seats;
        public int SeatsUsed;
        public DateTime? ExpiresAtUtc;
        public int DaysLeft;
    }
}
