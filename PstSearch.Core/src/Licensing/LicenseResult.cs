/*
 * Carries the outcome of one licence server call: status flags, an issued token with its timing,
 * trial and licence details, and two derived classifications used for retry decisions.
 */
using System;

namespace PstSearch.Core.Licensing
{
    public sealed class LicenseResult
    {
        public bool Ok;
        public int HttpStatus;
        public bool NetworkError;
        public bool Cancelled;

        public string Token;
        public DateTime? TokenExpiresAt;
        public DateTime? NextCheckAt;

        public string Code = "";
        public string Message = "";

        public DateTime? ServerDate;
        public DateTime? TrialStartedAt;
        public DateTime? TrialExpiresAt;
        /// <summary>
        /// The -1 defaults here and in Seats and SeatsUsed mark a value that was never set,
        /// distinct from a real zero.
        /// </summary>
        public int TrialDaysLeft = -1;
        public bool HasTrial;

        public DateTime? LicenseExpiresAt;
        public int Seats = -1;
        public int SeatsUsed = -1;
        public string LicenseType = "";

        public bool IsTransient { get { return NetworkError || HttpStatus == 429 || HttpStatus >= 500 || Code == "RATE_LIMITED" || Code == "SERVER_ERROR"; } }
        public bool IsRetryable { get { return (NetworkError && Code == "TIMEOUT") || HttpStatus >= 500; } }
    }
}
