/*
 * Talks to the licensing server. Each public method posts the same JSON body to its own endpoint
 * under the API base URL; the body carries the machine fingerprint, app version, locale, hostname
 * and environment, plus an optional key. PostAsync sends the body through one shared HttpClient
 * with an 8-second limit linked to the caller's token. Parse then fills a LicenseResult from the
 * JSON reply. Failures come back as codes on the returned result rather than as exceptions, so
 * callers check Ok and Code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PstSearch.Core.Licensing
{
    public sealed class LicenseClient
    {
        /// <summary>
        /// Shared by every instance and call; built once in the static constructor.
        /// </summary>
        private static readonly HttpClient Http;

        static LicenseClient()
        {
            // Adds TLS 1.2 to the allowed protocols without dropping the others; the empty catch
            // keeps type initialization from failing if the setting is rejected.
            try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; } catch { }
            // limit czasu egzekwujemy sami (CancellationToken z 8 s)
            Http = new HttpClient(new HttpClientHandler()) { Timeout = Timeout.InfiniteTimeSpan };
            // A user agent that fails to parse is ignored, so requests still go out without it.
            try { Http.DefaultRequestHeaders.UserAgent.ParseAdd("PstSearch/" + LicenseOptions.AppVersion); } catch { }
        }

        public Task<LicenseResult> TrialAsync(CancellationToken ct)
        {
            // Trial sends a null key, so BuildBody leaves the key field out of the body.
            return PostAsync("trial", null, ct);
        }

        public Task<LicenseResult> ActivateAsync(string key, CancellationToken ct)
        {
            return PostAsync("activate", key, ct);
        }

        public Task<LicenseResult> ValidateAsync(string key, CancellationToken ct)
        {
            return PostAsync("validate", key, ct);
        }

        public Task<LicenseResult> DeactivateAsync(string key, CancellationToken ct)
        {
            return PostAsync("deactivate", key, ct);
        }

        /// <summary>
        /// The smbios fingerprint and the key are only added when non-null, and locale falls back
        /// to en when Loc.Lang is null or empty.
        /// </summary>
        private static string BuildBody(string key)
        {
            var fp = new Dictionary<string, object>();
            fp["machine"] = HardwareId.MachineFp;
            string smb = HardwareId.SmbiosFp;
            if (smb != null) fp["smbios"] = smb;

            var body = new Dictionary<string, object>();
            body["app"] = "pst-search";
            body["app_version"] = LicenseOptions.AppVersion;
            body["locale"] = (string.IsNullOrEmpty(Loc.Lang) ? "en" : Loc.Lang);
            body["fingerprint"] = fp;
            var ident = new Dictionary<string, object>();
            ident["hostname"] = HardwareId.Hostname;
            body["identity"] = ident;
            body["env"] = HardwareId.Env;
            if (key != null) body["key"] = key;

            var ser = new JavaScriptSerializer();
            return ser.Serialize(body);
        }

        /// <summary>
        /// HttpStatus is only set once a response arrives, so it keeps its default after a timeout,
        /// cancel or transport error.
        /// </summary>
        private async Task<LicenseResult> PostAsync(string endpoint, string key, CancellationToken ct)
        {
            var res = new LicenseResult();
            try
            {
                // BuildBody runs via Task.Run before the timer is armed, so its time does not
                // count toward the 8 seconds.
                string json = await Task.Run(() => BuildBody(key)).ConfigureAwait(false);
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The timer cancels only the linked source, not ct; the catch below relies on
                    // that to tell a timeout from a caller cancel.
                    cts.CancelAfter(TimeSpan.FromSeconds(8));
                    using (var req = new HttpRequestMessage(HttpMethod.Post, LicenseOptions.ApiBaseUrl + "/" + endpoint))
                    {
                        // Turns off the Expect: 100-continue handshake, so the body is sent with
                        // the headers instead of waiting for the server's go-ahead.
                        req.Headers.ExpectContinue = false;
                        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
                        // ResponseContentRead buffers the whole body while the 8-second token is
                        // still in force, so the read below uses content already in memory.
                        using (var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
                        {
                            string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            res.HttpStatus = (int)resp.StatusCode;
                            // Records the server's Date header in UTC; any problem reading it is
                            // ignored.
                            try { if (resp.Headers.Date.HasValue) res.ServerDate = resp.Headers.Date.Value.UtcDateTime; } catch { }
                            Parse(res, text, resp.IsSuccessStatusCode);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // If the caller's token fired, this is a cancel; otherwise the 8-second timer
                // fired and it counts as a network timeout.
                if (ct.IsCancellationRequested) { res.Cancelled = true; res.Code = "CANCELLED"; }
                else { res.NetworkError = true; res.Code = "TIMEOUT"; }
            }
            catch (HttpRequestException ex)
            {
                res.NetworkError = true; res.Code = "NO_NETWORK";
                // Logs only the type name of the innermost exception, for example a socket error
                // wrapped inside the request exception.
                Log.Write("Licencja: " + endpoint + " - brak polaczenia (" + Root(ex) + ").");
            }
            catch (Exception ex)
            {
                // Any other failure, including an error while building the body, is also reported
                // as NO_NETWORK.
                res.NetworkError = true; res.Code = "NO_NETWORK";
                Log.Write("Licencja: " + endpoint + " - blad (" + ex.GetType().Name + ").");
            }
            return res;
        }

        /// <summary>
        /// Walks the InnerException chain to its deepest exception and returns that type's name.
        /// </summary>
        private static string Root(Exception ex)
        {
            Exception e = ex;
            while (e.InnerException != null) e = e.InnerException;
            return e.GetType().Name;
        }

        private static void Parse(LicenseResult r, string text, bool httpOk)
        {
            Dictionary<string, object> o = null;
            // A malformed body, or JSON that is not an object, leaves o null.
            try { o = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; } catch { }
            if (o == null)
            {
                r.Ok = false;
                // Only status 429 gives RATE_LIMITED here; every other status, such as 200, 404 or
                // 503, gives SERVER_ERROR.
                r.Code = r.HttpStatus >= 500 ? "SERVER_ERROR" : (r.HttpStatus == 429 ? "RATE_LIMITED" : "SERVER_ERROR");
                return;
            }
            // Success needs a 2xx status and a JSON boolean true under ok; a string "true" or the
            // number 1 counts as failure.
            bool ok = httpOk && o.ContainsKey("ok") && (o["ok"] is bool) && (bool)o["ok"];
            r.Ok = ok;
            if (!ok)
            {
                string c = Str(o, "code");
                // Used when the server sends no code: 429 gives RATE_LIMITED, 503 gives
                // SERVER_ERROR, and 400, 404 or a 2xx reply with ok false give INVALID_REQUEST.
                if (c.Length == 0) c = (r.HttpStatus == 429 ? "RATE_LIMITED" : (r.HttpStatus >= 500 ? "SERVER_ERROR" : "INVALID_REQUEST"));
                r.Code = c;
                r.Message = Str(o, "message");
            }
            // Seat counts come from the nested license object if present, else from the top level;
            // missing or unconvertible values keep r's current values.
            Dictionary<string, object> lic = Dict(o, "license");
            if (lic != null)
            {
                r.Seats = Int(lic, "seats", r.Seats);
                r.SeatsUsed = Int(lic, "seats_used", r.SeatsUsed);
                r.LicenseType = Str(lic, "type");
                r.LicenseExpiresAt = Date(lic, "expires_at");
            }
            else
            {
                r.Seats = Int(o, "seats", r.Seats);
                r.SeatsUsed = Int(o, "seats_used", r.SeatsUsed);
            }
            Dictionary<string, object> tr = Dict(o, "trial");
            if (tr != null)
            {
                r.HasTrial = true;
                r.TrialStartedAt = Date(tr, "started_at");
                r.TrialExpiresAt = Date(tr, "expires_at");
                // A missing or unconvertible days_left becomes -1.
                r.TrialDaysLeft = Int(tr, "days_left", -1);
            }
            // Token fields are read only on success.
            if (ok)
            {
                r.Token = Str(o, "token");
                r.TokenExpiresAt = Date(o, "token_expires_at");
                r.NextCheckAt = Date(o, "next_check_at");
            }
        }

        /// <summary>
        /// Returns an empty string, never null, for a missing or null key; other values are
        /// converted with the invariant culture.
        /// </summary>
        private static string Str(Dictionary<string, object> o, string k)
        {
            object v;
            if (!o.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static int Int(Dictionary<string, object> o, string k, int def)
        {
            object v;
            if (!o.TryGetValue(k, out v) || v == null) return def;
            // Values that do not convert, such as "abc" or a number beyond the Int32 range, fall
            // back to def.
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return def; }
        }

        private static Dictionary<string, object> Dict(Dictionary<string, object> o, string k)
        {
            object v;
            if (!o.TryGetValue(k, out v)) return null;
            // A key whose value is not a JSON object also yields null.
            return v as Dictionary<string, object>;
        }

        private static DateTime? Date(Dictionary<string, object> o, string k)
        {
            string s = Str(o, k);
            DateTimeOffset dto;
            // Strings without an offset are taken as UTC; one with a +02:00 offset at 10:00
            // becomes 08:00 UTC.
            if (s.Length > 0 && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out dto))
                return dto.UtcDateTime;
            return null;
        }
    }
}
