/*
 * Tracks whether the search engine may run by combining a saved state record, a saved signed token
 * and answers from a license server. StartSilent queues Init once; Init loads the record, guards
 * against a clock set back, verifies the token and sets the first LicenseState. After that, a
 * 30-minute timer, AllowSearch and user actions call CheckExpiry, MaybeKick and
 * RefreshInBackground. Online work runs one request at a time on the thread pool, and its result
 * goes through ApplyResult into AcceptToken or HandleError, which update the record, save it and
 * raise StateChanged via Set. Mutable fields are shared between threads and guarded by _gate,
 * while State reads a volatile int without a lock.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace PstSearch.Core.Licensing
{
    // Stan trwaly licencji zapisywany przez LicenseStore.
    public sealed class LicenseStateData
    {
        public string Kind = "none";           // none | trial | license | blocked
        /// <summary>
        /// Set once a trial token has been accepted or the server has reported TRIAL_EXPIRED; when
        /// Kind is none, this flag makes Init skip the automatic /trial call.
        /// </summary>
        public bool TrialUsed;
        /// <summary>
        /// Only ever moved forward, and not moved at all at startup when the clock is more than 2
        /// days behind it.
        /// </summary>
        public DateTime? HighWater;            // najpozniejszy zaufany czas (utc)
        public DateTime? LastOkCheck;          // ostatni przyjety token (utc)
        public DateTime? LastTry;              // ostatnia proba kontaktu z serwerem (utc)
        public string BlockReason = "";        // kod blokady gdy Kind==blocked
        /// <summary>
        /// Server-supplied time after which Init and NeedsRefresh contact the server again; null
        /// means no check is scheduled.
        /// </summary>
        public DateTime? NextCheckAt;
        public double ServerOffsetSec;         // server_now - local_now
        public DateTime? ExpiresAt;            // termin trial/licencji (z odpowiedzi serwera, utc)
        /// <summary>
        /// Seat counts shown to the user; both are zeroed when a trial token is accepted.
        /// </summary>
        public int Seats;
        public int SeatsUsed;
        public string Type = "";
        public string LastEndpoint = "";
        /// <summary>
        /// Last non-empty raw SMBIOS value; Init hands it to HardwareId as a fallback before the
        /// machine fingerprint is read.
        /// </summary>
        public string SmbiosCache = "";
    }

    public sealed class LicenseService
    {
        /// <summary>
        /// The 32 symbols used by both the key regex and the checksum; a character's value is its
        /// index in this string.
        /// </summary>
        const string KeyAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        /// <summary>
        /// Each group uses exactly the symbols of KeyAlphabet, so IndexOf in IsKeyFormatValid never
        /// returns -1 for a key that matches.
        /// </summary>
        static readonly Regex KeyRx = new Regex(
            @"^PSTS(-[0-9A-HJKMNP-TV-Z]{5}){4}$", RegexOptions.Compiled);
        /// <summary>
        /// System.Random is not thread-safe, so RunOnline takes a lock on it before drawing a
        /// value.
        /// </summary>
        static readonly Random Rnd = new Random();

        /// <summary>
        /// The only instance; the private constructor keeps other code from creating a second timer
        /// and state.
        /// </summary>
        public static readonly LicenseService Instance = new LicenseService();

        readonly object _gate = new object();
        readonly LicenseClient _client = new LicenseClient();
        /// <summary>
        /// Signalled when Init ends, whether it succeeds or fails, or when StartSilent itself
        /// throws; WaitReady and ActivateAsync wait on it.
        /// </summary>
        readonly ManualResetEvent _ready = new ManualResetEvent(false);
        Timer _timer;
        /// <summary>
        /// _started makes Init run once; _busy is 1 while a RunOnline is queued or running, so
        /// refreshes never overlap.
        /// </summary>
        int _started, _busy;
        /// <summary>
        /// UTC ticks of the last refresh started by MaybeKick, used for its 3-minute throttle.
        /// </summary>
        long _lastKickTicks;
        /// <summary>
        /// Kept as a volatile int so State can be read from any thread without taking _gate.
        /// </summary>
        volatile int _state;        // LicenseState
        string _lastCode = "";
        LicenseStateData _st = new LicenseStateData();
        LicenseInfo _info = new LicenseInfo();
        /// <summary>
        /// MinValue means no current token, so the expiry checks in CheckExpiry and NeedsRefresh
        /// never fire.
        /// </summary>
        DateTime _tokenExp = DateTime.MinValue;
        bool _tokenTrial;
        double _offset;              // server_now - local_now
        /// <summary>
        /// Required for validate calls; it is set only after a successful activation and cleared on
        /// block or release, so after a restart no validation runs until the key is entered again.
        /// </summary>
        string _key;                 // klucz (zapisany tylko w procesie)

        public event EventHandler StateChanged;

        LicenseService() { }

        public LicenseState State { get { return (LicenseState)_state; } }
        public string LastCode { get { return _lastCode; } }

        public LicenseInfo Info
        {
            get
            {
                lock (_gate)
                {
                    // Returns a copy so callers cannot change _info, with DaysLeft recomputed
                    // against server-adjusted time.
                    var i = new LicenseInfo
                    {
                        IsTrial = _info.IsTrial, Seats = _info.Seats, SeatsUsed = _info.SeatsUsed,
                        ExpiresAtUtc = _info.ExpiresAtUtc, Type = _info.Type,
                    };
                    // Example: an expiry 1.2 days ahead gives Ceiling(1.2) = 2, and an expiry
                    // already past gives 0. Without an expiry date, the stored DaysLeft (for
                    // example from TrialDaysLeft) is kept.
                    i.DaysLeft = i.ExpiresAtUtc.HasValue
                        ? Math.Max(0, (int)Math.Ceiling((i.ExpiresAtUtc.Value - NowUtc).TotalDays))
                        : _info.DaysLeft;
                    return i;
                }
            }
        }

        /// <summary>
        /// Local UTC shifted by the last known server offset; an offset of -120 with a local time
        /// of 12:00:00 gives 11:58:00.
        /// </summary>
        public DateTime NowUtc { get { return DateTime.UtcNow.AddSeconds(_offset); } }

        /// <summary>
        /// Whole seconds since the Unix epoch, truncated toward zero; a local-kind time is
        /// converted to UTC first.
        /// </summary>
        static long ToUnix(DateTime d) { return (long)(d.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        // ------------------------------------------------------------------ start

        // Szybki start z UI: wczytuje zapisany stan, wykrywa cofniecie zegara i odpala sprawdzenia w tle.
        public void StartSilent()
        {
            try
            {
                // Second and later calls return at once; Init is queued on the thread pool, so the
                // caller never waits for disk reads.
                if (Interlocked.Exchange(ref _started, 1) == 1) return;
                ThreadPool.QueueUserWorkItem(_ => Init());
            }
            catch (Exception ex) { Log.Write("Licencja: start - " + ex.GetType().Name); try { _ready.Set(); } catch { } }
        }

        public bool WaitReady(int ms)
        {
            // Returns true only if Init finished within ms; an exception counts as not ready.
            try { return _ready.WaitOne(ms); } catch { return false; }
        }

        void Init()
        {
            try
            {
                var data = LicenseStore.ReadState();
                // From here on, data and _st are the same object, so the SmbiosCache and HighWater
                // changes below are what SaveState writes.
                lock (_gate) { _st = data; _offset = data.ServerOffsetSec; }
                // Set before MachineFp is read, so the fingerprint can fall back to the cached
                // SMBIOS value.
                HardwareId.SmbiosFallback = data.SmbiosCache;

                string fp = HardwareId.MachineFp;
                string rawNow = HardwareId.SmbiosRaw;
                DateTime now = NowUtc;
                bool changed = false;
                // Zegar cofniety o wiecej niz 2 dni wzgledem high-water: high-water nie jest podnoszony.
                bool clockRepairSuspended = data.HighWater.HasValue && now < data.HighWater.Value.AddDays(-2);
                lock (_gate)
                {
                    if (!string.IsNullOrEmpty(rawNow) && rawNow != data.SmbiosCache) { data.SmbiosCache = rawNow; changed = true; }
                    if (!clockRepairSuspended)
                    {
                        if (!data.HighWater.HasValue || now > data.HighWater.Value) { data.HighWater = now; changed = true; }
                    }
                }
                if (changed) SaveState();

                string rawToken = LicenseStore.ReadToken();
                LicenseTokenData td;
                // Verified against server-adjusted time, so expiry is judged by the last known
                // server clock rather than the raw local one.
                TokenResult tr = LicenseToken.ParseAndVerify(rawToken, fp, ToUnix(now), out td);
                Log.Write("Licencja: start, stan zapisany='" + data.Kind + "', token=" + tr +
                          (clockRepairSuspended ? ", zegar cofniety" : "") + ".");

                // Zapisana blokada: TRIAL_EXPIRED wraca do /trial dopiero po next_check_at, pozostale bez zapytan do serwera.
                if (data.Kind == "blocked")
                {
                    // A blank reason is treated as a generic BLOCKED. Only TRIAL_EXPIRED can
                    // recover on its own, once NextCheckAt has passed; every other block stays
                    // until the user acts.
                    string bc = string.IsNullOrEmpty(data.BlockReason) ? "BLOCKED" : data.BlockReason;
                    if (bc == "TRIAL_EXPIRED")
                    {
                        bool due = data.NextCheckAt.HasValue && now >= data.NextCheckAt.Value;
                        Log.Write("Licencja: start, stan zapisany='blocked' (trial_used=" + (data.TrialUsed ? "true" : "false") + "), token=" + tr +
                                  (due ? " -> minal next_check_at, ponawiam /trial" : " -> pomijam /trial; UI: trial wygasl"));
                        if (due) RefreshInBackground(true);
                    }
                    else Log.Write("Licencja: start, stan zapisany='blocked' (" + bc + "), token=" + tr + " -> bez zapytan do serwera");
                    // Saved blocks are checked before the token, so even a valid token on disk
                    // does not lift them.
                    Set(bc == "TRIAL_EXPIRED" ? LicenseState.TrialExpired : LicenseState.Blocked, bc, null);
                }
                else if (tr == TokenResult.Ok)
                {
                    // Poprawny token (podpis, maszyna, termin): stan wynika z tokena.
                    bool changedKind = false;
                    lock (_gate)
                    {
                        // The token's fields override Kind and TrialUsed, so a record that
                        // disagrees with a valid token is corrected and saved.
                        _tokenExp = td.ExpUtc;
                        _tokenTrial = td.Trial;
                        string ik = td.Trial ? "trial" : "license";
                        if (_st.Kind != ik) { _st.Kind = ik; changedKind = true; }
                        if (td.Trial && !_st.TrialUsed) { _st.TrialUsed = true; changedKind = true; }
                    }
                    if (changedKind) SaveState();
                    // With the clock far behind HighWater, a valid token still yields Blocked with
                    // CLOCK. A refresh starts now, MaybeKick retries at most every 3 minutes, and
                    // a successful answer moves the state back through AcceptToken.
                    if (clockRepairSuspended)
                    {
                        Set(LicenseState.Blocked, "CLOCK", BuildInfo(td));
                        RefreshInBackground(td.Trial);
                    }
                    else
                    {
                        Set(td.Trial ? LicenseState.Trial : LicenseState.Active, "", BuildInfo(td));
                        // Refreshes only when the token ends within 2 days or NextCheckAt has
                        // passed.
                        if (NeedsRefresh()) RefreshInBackground(td.Trial);
                    }
                }
                else if (data.Kind == "license")
                {
                    // A license record without a valid token goes to NotActivated and makes no
                    // call, because validate needs _key, which is never loaded from disk.
                    Set(LicenseState.NotActivated, tr == TokenResult.Expired ? "TOKEN_EXPIRED" : "NOT_ACTIVATED", null);
                }
                else if (data.Kind == "trial") // brak tokena albo token wygasl - pobieramy swiezy z serwera
                {
                    // Trial record without a usable token: the state reads as expired until /trial
                    // returns a fresh token.
                    Set(LicenseState.TrialExpired, "TOKEN_EXPIRED", null);
                    RefreshInBackground(true);
                }
                else if (data.TrialUsed)
                {
                    Log.Write("Licencja: kind=none, trial_used=true, token=" + tr + " -> pomijam /trial; UI: aktywuj licencje");
                    Set(LicenseState.TrialExpired, "TRIAL_USED", null);
                }
                else
                {
                    // First run: Unknown still allows searching in AllowSearch while the trial
                    // request is in flight.
                    Set(LicenseState.Unknown, "", null);
                    RefreshInBackground(true);
                }

                // The timer is created once; it first fires 30 minutes after Init and then every
                // 30 minutes.
                lock (_gate) { if (_timer == null) _timer = new Timer(_ => Tick(), null, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30)); }
            }
            catch (Exception ex)
            {
                Log.Write("Licencja: inicjalizacja - " + ex.GetType().Name + ": " + ex.Message);
                try { Set(LicenseState.Unknown, "ERROR", null); } catch { }
            }
            finally { try { _ready.Set(); } catch { } }
        }

        LicenseInfo BuildInfo(LicenseTokenData td)
        {
            lock (_gate)
            {
                // A positive seat count from the saved record wins over the token's count; the
                // expiry comes from the record, not from the token.
                var i = new LicenseInfo { IsTrial = td.Trial, Seats = _st.Seats > 0 ? _st.Seats : td.Seats,
                                          SeatsUsed = _st.SeatsUsed, Type = _st.Type ?? "", ExpiresAtUtc = _st.ExpiresAt };
                return i;
            }
        }

        bool NeedsRefresh()
        {
            lock (_gate)
            {
                DateTime now = NowUtc;
                // Example: a token expiring on day 10 with NowUtc at noon on day 8 is within 2
                // days, so this returns true.
                if (_tokenExp != DateTime.MinValue && _tokenExp < now.AddDays(2)) return true;
                if (_st.NextCheckAt.HasValue && now >= _st.NextCheckAt.Value) return true;
                return false;
            }
        }

        void Tick()
        {
            try
            {
                // Expiry is checked first, so a lapsed token has already moved to TrialExpired or
                // NotActivated before the refresh decision.
                CheckExpiry();
                var s = State;
                if (s == LicenseState.Trial || s == LicenseState.Active)
                {
                    // All other states go through MaybeKick, which filters and throttles retries.
                    if (NeedsRefresh()) RefreshInBackground(_tokenTrial);
                }
                else MaybeKick();
            }
            catch (Exception ex) { Log.Write("Licencja: tick - " + ex.GetType().Name); }
        }

        // false + reasonKey gdy silnik nie moze startowac (skan/podglad/podswietlenie).
        public bool AllowSearch(out string reasonKey)
        {
            reasonKey = null;
            try
            {
                CheckExpiry();
                // Retries can also be triggered by a user trying to search.
                MaybeKick(); // ponowne proby blokady wstepnej / trial_expired tez gdy ktos probuje szukac
                switch (State)
                {
                    // Unknown is allowed so the engine works before the first server answer; any
                    // value not listed also returns true.
                    case LicenseState.Unknown:
                    case LicenseState.Trial:
                    case LicenseState.Active: return true;
                    case LicenseState.Offline:      reasonKey = "lic.state.offline"; break;
                    case LicenseState.TrialExpired: reasonKey = "lic.state.trial_expired"; break;
                    case LicenseState.Blocked:      reasonKey = "lic.state.blocked"; break;
                    case LicenseState.NotActivated: reasonKey = "lic.state.not_activated"; break;
                    default: return true;
                }
                return false;
            }
            catch { return true; } // nigdy nie blokujemy przez wlasny blad strazy
        }

        void CheckExpiry()
        {
            var s = State;
            if (s != LicenseState.Trial && s != LicenseState.Active) return;
            bool expired; bool trial;
            // _tokenExp and _tokenTrial are read together under _gate so both describe the same
            // token.
            lock (_gate) { expired = _tokenExp != DateTime.MinValue && NowUtc >= _tokenExp; trial = _tokenTrial; }
            if (!expired) return;
            // A trial token falls to TrialExpired and a license token to NotActivated; both
            // trigger a refresh of the same kind, but validate runs only when _key is set.
            Set(trial ? LicenseState.TrialExpired : LicenseState.NotActivated, "TOKEN_EXPIRED", null);
            RefreshInBackground(trial);
        }

        // Reczne ponowienie /trial z punktu blokady - menu "Ponow sprawdzenie dostepu"
        public void RetryTrial()
        {
            lock (_gate)
            {
                // Proceeds only from a TRIAL_EXPIRED block or from a record with Kind none; other
                // blocks and active records return without a call.
                if (!(_st.Kind == "blocked" && _st.BlockReason == "TRIAL_EXPIRED") &&
                    _st.Kind != "none") return;
            }
            Log.Write("Licencja: reczne ponowienie /trial.");
            RefreshInBackground(true);
        }

        void MaybeKick()
        {
            var s = State;
            var reason = _lastCode;
            // TRIAL_EXPIRED i TRIAL_USED nie ponawiaj w petli
            bool kick = s == LicenseState.Offline ||
                        (s == LicenseState.TrialExpired && reason != "TRIAL_EXPIRED"
                                                        && reason != "TRIAL_USED") ||
                        (s == LicenseState.Blocked && reason == "CLOCK");
            // Retries happen for Offline, for TrialExpired with codes such as TOKEN_EXPIRED, and
            // for a CLOCK block; TRIAL_EXPIRED and TRIAL_USED wait for RetryTrial or NextCheckAt.
            if (!kick) return;
            long now = DateTime.UtcNow.Ticks;
            // At most one kick per 3 minutes of local time: a kick at 12:00 suppresses any others
            // until 12:03.
            if (now - Interlocked.Read(ref _lastKickTicks) < TimeSpan.FromMinutes(3).Ticks) return;
            Interlocked.Exchange(ref _lastKickTicks, now);
            // Offline and TrialExpired call /trial; a CLOCK block repeats the call type of the
            // current token.
            RefreshInBackground(_tokenTrial || s != LicenseState.Blocked);
        }

        void RefreshInBackground(bool trial)
        {
            // Validate needs the in-process key; without it nothing is queued.
            if (!trial && _key == null) return;
            // A call that arrives while a refresh is busy is dropped, not queued.
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
            try
            {
                // _busy is reset in finally even if RunOnline throws, so later refreshes are not
                // locked out.
                ThreadPool.QueueUserWorkItem(_ => { try { RunOnline(trial); } catch (Exception ex) { Log.Write("Licencja: odswiezanie - " + ex.GetType().Name); } finally { Interlocked.Exchange(ref _busy, 0); } });
            }
            catch { Interlocked.Exchange(ref _busy, 0); }
        }

        void RunOnline(bool trial)
        {
            int jitter;
            // Waits between 0 and 3000 ms inclusive before the first request.
            lock (Rnd) jitter = Rnd.Next(0, 3001);
            Thread.Sleep(jitter);
            LicenseResult r = null;
            // At most three requests: a retryable failure waits 2 s after the first and 5 s after
            // the second, and the third result is kept whatever it is.
            int[] backoff = { 2000, 5000 };
            for (int attempt = 0; ; attempt++)
            {
                string k = _key;
                // The async client calls are blocked on here, which is acceptable because this
                // runs on a pool thread.
                r = trial ? _client.TrialAsync(CancellationToken.None).GetAwaiter().GetResult()
                          : _client.ValidateAsync(k, CancellationToken.None).GetAwaiter().GetResult();
                if (!r.IsRetryable || attempt >= backoff.Length) break;
                Thread.Sleep(backoff[attempt]);
            }
            lock (_gate) _st.LastEndpoint = trial ? "trial" : "validate";
            Log.Write("Licencja: " + (trial ? "trial" : "validate") + " -> " + (r.Ok ? "OK" : r.Code + " (HTTP " + r.HttpStatus + ")"));
            ApplyResult(r, trial);
        }

        // offset = server_now - local_now
        void UpdateOffset(LicenseResult r)
        {
            // Example: a server date of 12:00:10 against a local 12:00:00 gives an offset of +10
            // s, which is also saved in the record for the next start.
            if (r.ServerDate.HasValue)
                lock (_gate) { _offset = (r.ServerDate.Value - DateTime.UtcNow).TotalSeconds; _st.ServerOffsetSec = _offset; }
        }

        void SaveState()
        {
            LicenseStateData copy;
            // Only the reference is taken under the lock; the write happens outside it, so file
            // I/O does not hold _gate.
            lock (_gate) copy = _st;
            LicenseStore.WriteState(copy);
        }

        void ApplyResult(LicenseResult r, bool trialCall)
        {
            // A cancelled call leaves both the state and LastTry untouched.
            if (r.Cancelled) return; // anulowano - stan bez zmian
            UpdateOffset(r);
            lock (_gate) _st.LastTry = NowUtc;

            if (r.Ok)
            {
                // A success carrying an unusable token is recorded as BAD_TOKEN without changing
                // State or raising StateChanged.
                if (!AcceptToken(r, !trialCall)) { _lastCode = "BAD_TOKEN"; SaveState(); }
                return;
            }
            HandleError(r, trialCall);
            SaveState();
        }

        bool AcceptToken(LicenseResult r, bool expectLicense)
        {
            DateTime now = NowUtc;
            LicenseTokenData td;
            string fp = HardwareId.MachineFp;
            TokenResult tr = LicenseToken.ParseAndVerify(r.Token, fp, ToUnix(now), out td);
            if (td != null)
            {
                // czas serwera przyjmujemy z daty wystawienia tokena i weryfikujemy ponownie
                lock (_gate) { _offset = td.Iat - ToUnix(DateTime.UtcNow); _st.ServerOffsetSec = _offset; }
                now = NowUtc;
                tr = LicenseToken.ParseAndVerify(r.Token, fp, ToUnix(now), out td);
            }
            if (tr != TokenResult.Ok)
            {
                Log.Write("Licencja: token z serwera odrzucony (" + tr + ").");
                return false;
            }
            // Validate and activate must return a license token; a trial token from them is
            // refused.
            if (expectLicense && td.Trial)
            {
                Log.Write("Licencja: serwer zwrocil token triala zamiast licencji.");
                return false;
            }

            // The token is written to disk before the record is updated and saved.
            LicenseStore.WriteToken(r.Token);
            LicenseInfo info;
            lock (_gate)
            {
                _tokenExp = td.ExpUtc;
                _tokenTrial = td.Trial;
                _st.Kind = td.Trial ? "trial" : "license";
                _st.BlockReason = "";
                if (td.Trial) _st.TrialUsed = true;
                _st.LastOkCheck = now;
                // Replaced by the server's value, which may be null, leaving no scheduled check.
                _st.NextCheckAt = r.NextCheckAt;
                if (!_st.HighWater.HasValue || now > _st.HighWater.Value) _st.HighWater = now;
                if (td.Trial)
                {
                    _st.ExpiresAt = r.TrialExpiresAt ?? _st.ExpiresAt;
                    // Trial tokens drop seat and type data left over from an earlier license.
                    _st.Seats = 0; _st.SeatsUsed = 0; _st.Type = "";
                }
                else
                {
                    _st.ExpiresAt = r.HasLicense() ? r.LicenseExpiresAt : _st.ExpiresAt;
                    // A negative Seats or SeatsUsed means the server did not send it, so the old
                    // value stays; the token's seat count is used only when it is positive.
                    if (r.Seats >= 0) _st.Seats = r.Seats; else if (td.Seats > 0) _st.Seats = td.Seats;
                    if (r.SeatsUsed >= 0) _st.SeatsUsed = r.SeatsUsed;
                    if (!string.IsNullOrEmpty(r.LicenseType)) _st.Type = r.LicenseType;
                }
                info = new LicenseInfo { IsTrial = td.Trial, Seats = _st.Seats, SeatsUsed = _st.SeatsUsed,
                                         ExpiresAtUtc = _st.ExpiresAt, Type = _st.Type };
                // The server's days-left count is used only when no expiry date is known;
                // otherwise Info recomputes it.
                if (td.Trial && !_st.ExpiresAt.HasValue && r.TrialDaysLeft >= 0) info.DaysLeft = r.TrialDaysLeft;
            }
            SaveState();
            Set(td.Trial ? LicenseState.Trial : LicenseState.Active, "", info);
            return true;
        }

        void HandleError(LicenseResult r, bool trialCall)
        {
            string c = r.Code;
            switch (c)
            {
                // TRIAL_EXPIRED is saved as a block; Init retries /trial only after NextCheckAt
                // has passed.
                case "TRIAL_EXPIRED":
                    Log.Write("Licencja: decyzja=blocked/trial_expired (z /trial " + r.HttpStatus + "), trial_used=true");
                    lock (_gate)
                    {
                        _st.Kind = "blocked"; _st.BlockReason = c; _st.TrialUsed = true;
                        _tokenExp = DateTime.MinValue;
                        if (r.TrialExpiresAt.HasValue) _st.ExpiresAt = r.TrialExpiresAt;
                    }
                    Set(LicenseState.TrialExpired, c, null);
                    break;
                case "LICENSE_BLOCKED":
                case "SEAT_BLOCKED":
                case "LICENSE_EXPIRED":
                    // These codes delete the token and forget the key, so no validate call runs
                    // until a new activation.
                    LicenseStore.DeleteToken();
                    lock (_gate) { _st.Kind = "blocked"; _st.BlockReason = c; _tokenExp = DateTime.MinValue; _key = null; }
                    Set(LicenseState.Blocked, c, null);
                    break;
                case "NOT_ACTIVATED":
                    LicenseStore.DeleteToken();
                    // Resets the record to none without touching TrialUsed.
                    lock (_gate) { _st.Kind = "none"; _st.BlockReason = ""; _tokenExp = DateTime.MinValue; }
                    Set(LicenseState.NotActivated, c, null);
                    break;
                case "DENIED_ENVIRONMENT":
                    // przy aktywnym trialu/licencji tylko zapamietujemy kod
                    if (State == LicenseState.Trial || State == LicenseState.Active) _lastCode = c;
                    else Set(LicenseState.NotActivated, c, null);
                    break;
                default:
                    var cur = State;
                    // Any other code moves only Unknown or Offline to Offline. Every other state,
                    // including TrialExpired and Blocked, keeps its state and records only the
                    // code.
                    if (cur == LicenseState.Unknown || cur == LicenseState.Offline)
                        Set(LicenseState.Offline, r.NetworkError ? "NO_NETWORK_TRIAL" : c, null);
                    else _lastCode = c; // w stanach trial/active bez zmian - silnik zyje do wygasniecia tokena
                    break;
            }
        }

        // -------------------------------------------------------------- klucz, aktywacja i zwolnienie

        public static string NormalizeKey(string key)
        {
            // Null becomes an empty string, which then fails the regex.
            return (key ?? "").Trim().ToUpperInvariant();
        }

        // Format PSTS-XXXXX-XXXXX-XXXXX-XXXXX; ostatni znak to suma kontrolna pozostalych.
        public static bool IsKeyFormatValid(string key)
        {
            string k = NormalizeKey(key);
            if (!KeyRx.IsMatch(k)) return false;
            // Drops "PSTS-" and the dashes, leaving 20 characters.
            string body = k.Substring(5).Replace("-", "");
            int sum = 0;
            for (int i = 0; i < 19; i++) sum += KeyAlphabet.IndexOf(body[i]);
            // Example: if the first 19 body characters are all '1', the sum is 19, and 19 % 32 =
            // 19 selects 'K', so the last character must be 'K'.
            return body[19] == KeyAlphabet[sum % 32];
        }

        // Przed siecia tylko walidacja formatu; po starcie czekamy na wczytanie stanu
        public async Task<LicenseResult> ActivateAsync(string key, CancellationToken ct)
        {
            key = NormalizeKey(key);
            // A format error is returned with HttpStatus 0 and never reaches the network.
            if (!IsKeyFormatValid(key)) return new LicenseResult { Code = "INVALID_KEY", HttpStatus = 0 };
            try
            {
                StartSilent();
                // Waits up to 5 s so that Init, which replaces _st from disk, finishes before the
                // token is accepted; after a timeout, activation goes ahead anyway.
                await Task.Run(() => _ready.WaitOne(5000)).ConfigureAwait(false);
                var r = await _client.ActivateAsync(key, ct).ConfigureAwait(false);
                if (r.Cancelled) return r; // anulowanie przez uzytkownika - nie psujemy stanu ani nie raportujemy bledu
                UpdateOffset(r);
                if (r.Ok)
                {
                    lock (_gate) _st.LastEndpoint = "activate";
                    // The key is kept only after AcceptToken has set Active.
                    if (AcceptToken(r, expectLicense: true)) { lock (_gate) _key = key; }
                    // token odrzucony mimo kodu OK: nie ustawiamy Active/klucza, raportujemy blad do UI
                    else { r.Ok = false; r.Code = "SERVER_ERROR"; }
                }
                return r;
            }
            catch (Exception ex) { Log.Write("Licencja: aktywacja - " + ex.GetType().Name); return new LicenseResult { Code = "SERVER_ERROR", NetworkError = false }; }
        }

        public async Task<LicenseResult> ReleaseAsync(string key, CancellationToken ct)
        {
            key = NormalizeKey(key);
            if (!IsKeyFormatValid(key)) return new LicenseResult { Code = "INVALID_KEY" };
            // A running trial has nothing to release, so NOT_ACTIVATED is returned without a
            // server call.
            bool trial; lock (_gate) trial = _tokenTrial && State == LicenseState.Trial;
            if (trial) return new LicenseResult { Code = "NOT_ACTIVATED" };
            try
            {
                var r = await _client.DeactivateAsync(key, ct).ConfigureAwait(false);
                if (r.Cancelled) return r; // anulowanie przez uzytkownika - nie kasujemy stanu, caller pokaze "anulowano"
                UpdateOffset(r);
                // A server NOT_ACTIVATED counts as released: the local token and record are
                // cleared and Ok is forced to true.
                if (r.Ok || r.Code == "NOT_ACTIVATED")
                {
                    LicenseStore.DeleteToken();
                    lock (_gate) { _st.Kind = "none"; _st.BlockReason = ""; _st.ExpiresAt = null; _tokenExp = DateTime.MinValue; _key = null; }
                    SaveState();
                    Set(LicenseState.NotActivated, "RELEASED", null);
                    r.Ok = true;
                }
                return r;
            }
            catch (Exception ex) { Log.Write("Licencja: zwolnienie - " + ex.GetType().Name); return new LicenseResult { Code = "SERVER_ERROR" }; }
        }

        void Set(LicenseState s, string code, LicenseInfo info)
        {
            bool changed;
            lock (_gate)
            {
                // Any non-null info counts as a change, so updated details raise StateChanged even
                // when the state itself stays the same.
                changed = (int)s != _state || code != _lastCode || info != null;
                _state = (int)s;
                _lastCode = code ?? "";
                if (info != null) _info = info;
                else if (s != LicenseState.Trial && s != LicenseState.Active) _info = new LicenseInfo();
            }
            if (!changed) return;
            // Handlers run outside _gate, each in its own try, so one failing handler does not
            // stop the rest.
            var h = StateChanged;
            if (h != null)
                foreach (EventHandler d in h.GetInvocationList())
                    try { d(this, EventArgs.Empty); }
                    catch (Exception ex) { Log.Write("Licencja: obsluga zdarzenia - " + ex.GetType().Name); }
        }

        // -------------------------------------------------------------------- teksty i komunikaty

        public string DescribeState()
        {
            // One Info snapshot keeps DaysLeft, expiry and seats consistent within the text.
            var info = Info;
            switch (State)
            {
                case LicenseState.Trial: return Loc.L("lic.state.trial_left", info.DaysLeft);
                // Example: Active with an expiry date, Seats 5 and SeatsUsed 3 appends the local
                // short date and the seat text filled with 3 and 5.
                case LicenseState.Active: return Loc.L("lic.state.active")
                    + (info.ExpiresAtUtc.HasValue ? " (" + info.ExpiresAtUtc.Value.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) + ")" : "") +
                    (info.Seats > 0 ? "  |  " + Loc.L("lic.state.seats", info.SeatsUsed, info.Seats) : "");
                case LicenseState.TrialExpired: return Loc.L("lic.state.trial_expired");
                case LicenseState.Blocked:
                    // The Blocked text is chosen by the last code; any unlisted code gets the
                    // generic blocked text.
                    if (_lastCode == "CLOCK") return Loc.L("lic.err.clock");
                    if (_lastCode == "LICENSE_BLOCKED") return Loc.L("lic.err.license_blocked");
                    if (_lastCode == "SEAT_BLOCKED") return Loc.L("lic.err.seat_blocked");
                    if (_lastCode == "LICENSE_EXPIRED") return Loc.L("lic.err.license_expired");
                    return Loc.L("lic.state.blocked");
                case LicenseState.NotActivated: return Loc.L("lic.state.not_activated");
                case LicenseState.Offline:
                    return _lastCode == "NO_NETWORK_TRIAL" ? Loc.L("lic.err.no_network_trial") : Loc.L("lic.state.offline");
                default: return "";
            }
        }

        // Zlokalizowany komunikat dla kodow serwera.
        public static string MessageFor(LicenseResult r)
        {
            if (r == null) return "";
            switch (r.Code)
            {
                case "INVALID_KEY": return Loc.L("lic.err.invalid_key");
                case "SEAT_LIMIT":
                    // The counts are shown only when both were sent, meaning both are
                    // non-negative.
                    return r.Seats >= 0 && r.SeatsUsed >= 0
                        ? Loc.L("lic.err.seat_limit", r.SeatsUsed, r.Seats)
                        : Loc.L("lic.err.seat_limit_plain");
                case "LICENSE_BLOCKED": return Loc.L("lic.err.license_blocked");
                case "LICENSE_EXPIRED": return Loc.L("lic.err.license_expired");
                case "SEAT_BLOCKED": return Loc.L("lic.err.seat_blocked");
                case "DENIED_ENVIRONMENT": return Loc.L("lic.err.denied_environment");
                case "NO_NETWORK":
                case "TIMEOUT": return Loc.L("lic.err.no_network");
                case "SERVER_ERROR": return Loc.L("lic.err.server");
                case "PRODUCT_INACTIVE": return Loc.L("lic.err.product_inactive");
                case "RATE_LIMITED": return Loc.L("lic.err.rate_limited");
                case "TRIAL_EXPIRED": return Loc.L("lic.state.trial_expired");
                case "NOT_ACTIVATED": return Loc.L("lic.state.not_activated");
                // An unlisted code shows the server's own message, or the generic server text when
                // that message is empty.
                default: return string.IsNullOrEmpty(r.Message) ? Loc.L("lic.err.server") : r.Message;
            }
        }

        public string RibbonLabel()
        {
            switch (State)
            {
                // Info recomputes DaysLeft on every call, so the label follows server-adjusted
                // time.
                case LicenseState.Trial: return Loc.L("lic.state.trial_left", Info.DaysLeft);
                case LicenseState.Active: return Loc.L("lic.menu.licensed");
                default: return Loc.L("lic.menu.activate");
            }
        }
    }

    static class LicenseResultExt
    {
        public static bool HasLicense(this LicenseResult r)
        {
            // True if any license field was sent; otherwise AcceptToken keeps the previously
            // stored ExpiresAt.
            return r.Seats >= 0 || r.LicenseExpiresAt.HasValue || !string.IsNullOrEmpty(r.LicenseType);
        }
    }
}
