/*
 * Gathers the licensing constants: server and web addresses, the product code, a public key and
 * day-based timing windows. It also supplies the token and state file paths under the data
 * directory and the version string sent to the server.
 */
using System;
using System.IO;

namespace PstSearch.Core.Licensing
{
    public static class LicenseOptions
    {
        public const string ApiBaseUrl = "https://licensing.vendor.example/api/v1";
        public const string ProductCode = "pst-search";
        public const string PublicKeyBase64Url = "qvPtOJri2_5EU_K03HR3dCC0oshkmu4snpDoxo-qL5w";
        public const string AccountUrl = "https://licensing.vendor.example/account";
        public const string BuyUrl     = "https://licensing.vendor.example/buy";

        public const int HttpTimeoutSeconds = 8;
        public const int RefreshAheadDays = 2;
        public const int ClockSkewDays = 2;
        public const int TrialBarDays = 2;
        public const bool AllowWhenOffline = false;

        /// <summary>
        /// Both paths are recomputed from AppPaths.DataDir on every read.
        /// </summary>
        public static string TokenFile { get { return Path.Combine(AppPaths.DataDir, "license.dat"); } }
        public static string StateFile { get { return Path.Combine(AppPaths.DataDir, "license.state"); } }

        public static string AppVersion
        {
            get
            {
                try
                {
                    Version v = typeof(LicenseOptions).Assembly.GetName().Version;
                    // Formats the version as major.minor.build; an undefined build (-1) becomes 0,
                    // so 2.3 gives 2.3.0, and any failure falls back to 1.0.0.
                    return v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
                }
                catch { return "1.0.0"; }
            }
        }
    }
}
