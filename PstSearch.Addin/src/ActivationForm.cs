/*
 * A modal license dialog that shows the license state from LicenseService.Instance and lets the
 * user activate or release a key, cancel a pending call, retry the access check, and open the buy
 * and account links. The dialog subscribes to the service's StateChanged event for as long as it
 * is open and redraws the state label on the UI thread. Activate and release both go through Run,
 * which owns the single CancellationTokenSource and switches the buttons into a busy mode until
 * the call ends.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PstSearch.Core;
using PstSearch.Core.Licensing;

namespace PstSearch.Addin.Licensing.UI
{
    /// <summary>
    /// Okno aktywacji: stan licencji, klucz, aktywacja/zwolnienie, ponowienie sprawdzenia dostepu,
    /// linki do zakupu i konta.
    /// </summary>
    public sealed class ActivationForm : Form
    {
        /// <summary>
        /// Internal rather than private, so other code in the add-in assembly can read or set these
        /// controls.
        /// </summary>
        internal readonly Label StateLabel, ResultLabel;
        internal readonly TextBox KeyBox;
        readonly Button _activate, _release, _retry, _cancel;
        /// <summary>
        /// Non-null only while Run is in progress; Cancel and FormClosed check it for null before
        /// cancelling.
        /// </summary>
        CancellationTokenSource _cts;

        public ActivationForm()
        {
            Text = Loc.L("lic.ui.title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            BackColor = Theme.W; ForeColor = Theme.Text;
            ClientSize = new Size(560, 250);

            StateLabel = new Label { Location = new Point(16, 14), Size = new Size(528, 40), Font = new Font(Font, FontStyle.Bold) };
            var keyCap = new Label { Text = Loc.L("lic.ui.key"), Location = new Point(16, 62), AutoSize = true };
            // Typed characters are converted to upper case, so the key is sent in capitals
            // whatever the user types.
            KeyBox = new TextBox { Location = new Point(16, 82), Width = 528, CharacterCasing = CharacterCasing.Upper };
            _activate = Btn("lic.ui.activate", 16, 100);
            _release = Btn("lic.ui.release", 124, 100);
            _cancel = Btn("lic.ui.cancel", 232, 100);
            // Btn's third argument is the width, so Retry spans x 340 to 544, the same right edge
            // as the 528-wide labels that start at x 16.
            _retry = Btn("lic.ui.retry", 340, 204);
            // Cancel is enabled only by Busy(true), so it does nothing until a call is running.
            _cancel.Enabled = false;
            ResultLabel = new Label { Location = new Point(16, 152), Size = new Size(528, 52) };
            var buy = Link("lic.ui.buy", 16, LicenseOptions.BuyUrl);
            var account = Link("lic.ui.account", 200, LicenseOptions.AccountUrl);
            Controls.AddRange(new Control[] { StateLabel, keyCap, KeyBox, _activate, _release, _retry, _cancel, ResultLabel, buy, account });
            AcceptButton = _activate;

            // Run catches its own exceptions, so these async handlers do not raise unhandled
            // errors on the UI thread.
            _activate.Click += async (s, e) => await ActivateAsync(KeyBox.Text);
            _release.Click += async (s, e) => await ReleaseAsync(KeyBox.Text);
            _retry.Click += (s, e) =>
            {
                // Wynik przychodzi przez StateChanged.
                ResultLabel.Text = "";
                // Only the old message is cleared here; the new state reaches the dialog through
                // OnStateChanged.
                LicenseService.Instance.RetryTrial();
            };
            _cancel.Click += (s, e) => { if (_cts != null) _cts.Cancel(); };

            // The state is drawn once before subscribing, so the label is filled even if no event
            // ever fires.
            ShowState();
            LicenseService.Instance.StateChanged += OnStateChanged;
            FormClosed += (s, e) =>
            {
                // Unsubscribing is required because the service is a shared instance: without it,
                // the service would keep the closed form alive and keep posting ShowState to it.
                LicenseService.Instance.StateChanged -= OnStateChanged;
                if (_cts != null) _cts.Cancel();
            };
        }

        /// <summary>
        /// Every button sits on the same row (y 114, height 28); x and w place it horizontally.
        /// </summary>
        Button Btn(string id, int x, int w)
        {
            return new Button { Text = Loc.L(id), Location = new Point(x, 114), Size = new Size(w, 28), UseVisualStyleBackColor = true };
        }

        LinkLabel Link(string id, int x, string url)
        {
            var l = new LinkLabel { Text = Loc.L(id), Location = new Point(x, 218), AutoSize = true, LinkColor = Theme.Accent };
            l.LinkClicked += (s, e) =>
            {
                // UseShellExecute lets the shell open the URL in the default browser; a failure is
                // only logged and the user sees nothing.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) { Log.Write("Okno aktywacji: nie otwarto " + url + " - " + ex.Message); }
            };
            return l;
        }

        /// <summary>
        /// The event can be raised off the UI thread, so ShowState is posted with BeginInvoke.
        /// BeginInvoke needs a window handle, hence the IsHandleCreated check. The catch covers the
        /// form closing between the check and the call.
        /// </summary>
        void OnStateChanged(object sender, EventArgs e)
        {
            // Zdarzenie przychodzi z watku uslugi.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke((Action)ShowState); }
            catch (Exception) { }
        }

        void ShowState()
        {
            string d = LicenseService.Instance.DescribeState();
            // An empty description means the service has no result yet, so "checking" is shown
            // instead.
            StateLabel.Text = string.IsNullOrEmpty(d) ? Loc.L("lic.ui.checking") : d;
        }

        internal Task ActivateAsync(string key)
        {
            return Run(ct => LicenseService.Instance.ActivateAsync(key, ct), false);
        }

        internal Task ReleaseAsync(string key)
        {
            return Run(ct => LicenseService.Instance.ReleaseAsync(key, ct), true);
        }

        /// <summary>
        /// release chooses the success text: a fixed "released" message, or the service's new state
        /// description after activation. Busy(true) disables Activate, Release and Retry, so the
        /// buttons cannot start a second Run while _cts is in use.
        /// </summary>
        async Task Run(Func<CancellationToken, Task<LicenseResult>> call, bool release)
        {
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            Busy(true);
            ResultLabel.Text = Loc.L("lic.ui.working");
            try
            {
                // Cale wywolanie poza watkiem UI.
                LicenseResult r = await Task.Run(() => call(ct));
                // Cancelled is checked before Ok, so a cancelled call shows "cancelled" and not an
                // error text.
                if (r.Cancelled) ResultLabel.Text = Loc.L("lic.ui.cancelled");
                else if (!r.Ok) ResultLabel.Text = LicenseService.MessageFor(r);
                else ResultLabel.Text = release ? Loc.L("lic.ui.released") : LicenseService.Instance.DescribeState();
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged; the user gets the generic server error.
                Log.Write("Okno aktywacji: " + ex.GetType().Name);
                ResultLabel.Text = Loc.L("lic.err.server");
            }
            finally
            {
                // Disposing and clearing the source here keeps Cancel and FormClosed from touching
                // a disposed token source.
                _cts.Dispose(); _cts = null;
                Busy(false);
            }
        }

        void Busy(bool on)
        {
            // Busy mode locks all input except Cancel; leaving it restores the opposite state.
            _activate.Enabled = _release.Enabled = _retry.Enabled = KeyBox.Enabled = !on;
            _cancel.Enabled = on;
        }
    }
}
