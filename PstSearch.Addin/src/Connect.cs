/*
 * Hosts the PST search add-in inside Outlook as a COM add-in and bridges its own windows to the
 * Outlook object model. OnConnection captures the Outlook application and builds a hidden control
 * whose handle pins a marshalling context on the connecting thread, then runs the SQLite,
 * settings, resiliency and licence startup on the thread pool. Ribbon callbacks supply the UI XML,
 * labels and image, and open the search and activation windows, each on its own STA thread with
 * its own message loop; _sync keeps one of each alive. The internal bridge methods used by the
 * search window Invoke their COM work onto the _ui thread and release the Outlook objects they
 * fetch. Stores that EnsureMounted attaches are recorded in _ourMounts and detached by UnmountOurs
 * after the search window's thread ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using PstSearch.Core;
using PstSearch.Core.Licensing;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace PstSearch.Addin
{
    /// <summary>
    /// Registered for COM under a fixed class id and the same ProgId that KeepAddinEnabled writes
    /// into the resiliency list; AutoDispatch exposes the public methods through IDispatch, which
    /// is how Office reaches ribbon callbacks by name.
    /// </summary>
    [ComVisible(true)]
    [Guid("7E0F6B1A-3C52-4D8E-9A41-5B2C8D6E1F70")]
    [ProgId("PstSearch.Addin")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Outlook application captured in OnConnection; it is released and set to null in
        /// OnDisconnection, and all COM work on it is marshalled through _ui.
        /// </summary>
        private Outlook.Application _app;
        /// <summary>
        /// Hidden control created on the thread that runs OnConnection; Invoke and BeginInvoke on
        /// it run delegates on that thread. Bridge methods treat null as "Outlook is closing" and
        /// return their closing result without touching COM.
        /// </summary>
        private Control _ui;
        /// <summary>
        /// STA thread running the search window's message loop; ShowSearch uses IsAlive to decide
        /// whether to start a new window or bring the old one up.
        /// </summary>
        private Thread _formThread;
        /// <summary>
        /// Set by FormThreadProc only after the SearchForm constructor returns and cleared when its
        /// loop ends, so it can be null while _formThread is still alive.
        /// </summary>
        private SearchForm _form;
        /// <summary>
        /// Guards _formThread, _form and _actThread, which are touched from ribbon callbacks and
        /// from the window threads themselves.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Paths mounted by EnsureMounted, matched case-insensitively like Windows paths; it is
        /// locked on itself because it is changed inside _ui lambdas and drained from a pool
        /// thread.
        /// </summary>
        private readonly HashSet<string> _ourMounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ribbon object passed to OnRibbonLoad; it is held as a plain object and InvalidateRibbon
        /// calls Invalidate on it by late binding.
        /// </summary>
        private object _ribbon;

        /// <summary>
        /// A static constructor runs once per AppDomain before the first Connect instance, so the
        /// resolver is in place before any member needs PstSearch.Core or the licensing assemblies.
        /// </summary>
        static Connect()
        {
            // Last-resort resolver for our own assemblies from the add-in install directory.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromAddinDir;
        }

        /// <summary>
        /// Answers a failed assembly load by looking for "&lt;simple name&gt;.dll" in
        /// AppPaths.BinDir. For a request "PstSearch.Core, Version=..., Culture=neutral" the name
        /// part is PstSearch.Core and the probe is BinDir\PstSearch.Core.dll; returning null leaves
        /// the load failure to the runtime.
        /// </summary>
        private static Assembly ResolveFromAddinDir(object sender, ResolveEventArgs args)
        {
            // Any error here, from a malformed name to a failed LoadFrom, is swallowed so the
            // handler yields null instead of throwing out of the resolve event.
            try
            {
                var name = new AssemblyName(args.Name).Name;
                var p = Path.Combine(AppPaths.BinDir, name + ".dll");
                // Only the simple name is used, so whatever version sits in BinDir is loaded
                // regardless of the version asked for.
                if (File.Exists(p)) return Assembly.LoadFrom(p);
            }
            catch { }
            return null;
        }

        public void OnConnection(object Application, ExtConnectMode ConnectMode,
                                 object AddInInst, ref Array custom)
        {
            string ver;
            try
            {
                // A cast failure jumps to the outer catch before _ui is created, so every bridge
                // method then sees _ui null and returns early.
                _app = (Outlook.Application)Application;
                // Stable UI thread context for marshalling (assumes ribbon callbacks run on the Outlook main thread).
                _ui = new Control();
                // Reading Handle forces the window to be created now, on this thread; without a
                // handle BeginInvoke would throw and OnLicenseChanged's IsHandleCreated check
                // would skip refreshes. The local h is otherwise unused.
                var h = _ui.Handle;   // force-create the handle

                // The version is read on the calling thread and captured by the worker lambda
                // below; SafeVersion turns a failure into "?", which KeepAddinEnabled treats as
                // having no major version.
                ver = SafeVersion();
                // Run the startup work off the Outlook thread so the add-in never makes Outlook look hung.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        // SQLite and settings.ini are prepared before the licence service starts,
                        // and any exception in these first steps skips the rest of the worker and
                        // is only logged.
                        SqliteBootstrap.Ensure();               // upgrade SQLite engine if a newer build is bundled
                        AppConfig.UpgradeFile();                // bring settings.ini: add missing fields + migrate version
                        // KeepAddinEnabled catches its own registry errors per key, so a failure
                        // there does not stop the licence start below.
                        KeepAddinEnabled(ver);
                        try
                        {
                            // The handler is attached before StartSilent so a state change raised
                            // while the licence starts already reaches the ribbon refresh;
                            // OnDisconnection detaches it again.
                            LicenseService.Instance.StateChanged += OnLicenseChanged;
                            LicenseService.Instance.StartSilent();   // licencja startuje razem z Outlookiem, w tle
                        }
                        catch (Exception ex) { Log.Write("Licencja (OnConnection): " + ex.Message); }
                        // Reached only when the bootstrap, settings and resiliency steps did not
                        // throw; licence errors are caught separately above and still let this
                        // line run.
                        Log.Write("Dodatek zaladowany (Outlook " + ver + ").");
                    }
                    catch (Exception ex) { Log.Write("Start dodatku w tle: " + ex.Message); }
                });
            }
            catch (Exception ex) { Log.Write("OnConnection: " + ex); }
        }

        /// <summary>
        /// Writes the "keep this add-in enabled" resiliency flag. Without it Outlook can auto-disable the add-in
        /// after a few crashes (or when startup is slow) and it stops loading.
        /// </summary>
        private static void KeepAddinEnabled(string outlookVersion)
        {
            // Outlook reads the resiliency list under the executable's major.0 key. Always write 16.0,
            // and also the major version reported by Outlook if it differs.
            var keys = new List<string> { "16.0" };
            try
            {
                // Takes the text before the first dot and appends ".0". "16.0.xxxx" gives "16.0",
                // already in the list; "15.0.xxxx" adds "15.0". Null becomes "" and "?" has no
                // dot, so both leave only 16.0; dot > 0 also rejects a leading dot.
                var dot = (outlookVersion ?? "").IndexOf('.');
                if (dot > 0)
                {
                    var major = outlookVersion.Substring(0, dot) + ".0";
                    if (!keys.Contains(major)) keys.Add(major);
                }
            }
            catch { }

            // Each key is handled in its own try so one failing Office version does not stop the
            // other.
            foreach (var officeVersion in keys)
            {
                try
                {
                    // CreateSubKey opens the key when it exists and creates the whole path when it
                    // does not.
                    using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                        @"Software\Microsoft\Office\" + officeVersion + @"\Outlook\Resiliency\DoNotDisableAddinList"))
                    {
                        // A null key skips to the next version instead of throwing on GetValue.
                        if (k == null) continue;
                        var cur = k.GetValue("PstSearch.Addin");
                        // The value is written only when it is not already the integer 1 that the
                        // registry returns for a DWORD, so an existing value of another kind or
                        // number is overwritten with DWORD 1.
                        if (!(cur is int) || (int)cur != 1)
                            k.SetValue("PstSearch.Addin", 1, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
                catch (Exception ex) { Log.Write("DoNotDisableAddinList " + officeVersion + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Any COM error, including a null _app, yields "?" instead of propagating into
        /// OnConnection.
        /// </summary>
        private string SafeVersion()
        {
            try { return _app.Version; } catch { return "?"; }
        }

        /// <summary>
        /// Tears down in order: stop licence notifications, drop the ribbon, ask the search window
        /// to close on its own thread, dispose the marshalling control, release Outlook, then run
        /// the finalizers.
        /// </summary>
        public void OnDisconnection(ExtDisconnectMode RemoveMode, ref Array custom)
        {
            try
            {
                try { LicenseService.Instance.StateChanged -= OnLicenseChanged; } catch { }
                _ribbon = null;
                // BeginInvoke posts Close to the form's own thread instead of calling it here, and
                // closing the form ends Application.Run in FormThreadProc.
                lock (_sync) { if (_form != null) { try { _form.BeginInvoke(new Action(_form.Close)); } catch { } } }
                // After this, _ui is null, so bridge methods called later from window threads
                // return their closing result without touching COM.
                if (_ui != null) { try { _ui.Dispose(); } catch { } _ui = null; }
                if (_app != null) { try { Marshal.ReleaseComObject(_app); } catch { } _app = null; }
                // A forced collection followed by WaitForPendingFinalizers lets runtime callable
                // wrappers that were never released explicitly be finalized, dropping their
                // references to Outlook objects.
                GC.Collect(); GC.WaitForPendingFinalizers();
            }
            catch { }
        }

        public void OnAddInsUpdate(ref Array custom) { }

        public void OnStartupComplete(ref Array custom)
        {
            // Forms are NOT created here (Outlook is busy loading). Instead, after everything has loaded
            // we write/refresh the store registry from the UI thread. Nothing is mounted via MAPI.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(5000);   // indexer not needed right away; don't touch the STA thread during startup
                // Reading _ui into a local keeps the null check and the BeginInvoke on the same
                // reference even if OnDisconnection clears the field in between.
                try { var ui = _ui; if (ui != null) ui.BeginInvoke(new Action(WriteProfileStores)); } catch { }
            });
        }

        public void OnBeginShutdown(ref Array custom) { }

        /// <summary>
        /// Until Outlook calls this, _ribbon stays null and InvalidateRibbon does nothing.
        /// </summary>
        public void OnRibbonLoad(object ribbonUI)
        {
            try { _ribbon = ribbonUI; } catch { }
        }

        /// <summary>
        /// The licence service may raise this on any thread; the IsHandleCreated check avoids
        /// BeginInvoke on a control without a window, which would throw.
        /// </summary>
        private void OnLicenseChanged(object sender, EventArgs e)
        {
            // Refresh the licensing group (status label etc.) from the UI thread.
            try { var c = _ui; if (c != null && c.IsHandleCreated) c.BeginInvoke(new Action(InvalidateRibbon)); } catch { }
        }

        /// <summary>
        /// Invalidate makes Office call the get callbacks again, so GetLabel is asked again for
        /// PstSearchLicActivate and shows the current RibbonLabel text.
        /// </summary>
        private void InvalidateRibbon()
        {
            try
            {
                var ro = _ribbon;
                if (ro != null) ro.GetType().InvokeMember("Invalidate", BindingFlags.InvokeMethod, null, ro, null);
            }
            catch (Exception ex) { Log.Write("Ribbon.Invalidate: " + ex.Message); }
        }

        /// <summary>
        /// Activation dialog thread, guarded by _sync like the search window thread.
        /// </summary>
        private Thread _actThread;

        /// <summary>Opens the activation dialog on its own thread (STA + message loop), like the search window.</summary>
        public void OnOpenActivation(object control)
        {
            try
            {
                lock (_sync)
                {
                    // A second click while the dialog's thread is alive does nothing; unlike
                    // ShowSearch, it does not bring the open dialog forward.
                    if (_actThread != null && _actThread.IsAlive) return;
                    _actThread = new Thread(() =>
                    {
                        try
                        {
                            // EnableVisualStyles is called on this thread before the form is
                            // created so its controls are drawn with visual styles.
                            Application.EnableVisualStyles();
                            using (var f = new Licensing.UI.ActivationForm())
                            {
                                f.ShowInTaskbar = true;
                                f.StartPosition = FormStartPosition.CenterScreen;
                                // Activate on Shown puts the dialog in front, since it belongs to
                                // a thread other than Outlook's.
                                f.Shown += (s, ev) => { try { f.Activate(); } catch { } };
                                // Run returns when the dialog closes; using then disposes it and
                                // the thread ends, so the next click starts a new one.
                                Application.Run(f);
                            }
                        }
                        catch (Exception x) { Log.Write("Okno aktywacji: " + x.Message); }
                    });
                    // WinForms needs an STA thread; IsBackground keeps this thread from holding
                    // the process open when Outlook exits.
                    _actThread.SetApartmentState(ApartmentState.STA);
                    _actThread.IsBackground = true;
                    _actThread.Name = "PstSearch Activation";
                    _actThread.Start();
                }
            }
            catch (Exception ex) { Log.Write("OnOpenActivation: " + ex.Message); }
        }

        /// <summary>
        /// Opens the account page through the shell, so the user's default browser handles it; a
        /// failure is only logged.
        /// </summary>
        public void OnOpenAccount(object control)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://licensing.vendor.example/account") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Write("OnOpenAccount: " + ex.Message); }
        }

        // --- IRibbonExtensibility ---

        public string GetCustomUI(string RibbonID)
        {
            try
            {
                if (RibbonID != "Microsoft.Outlook.Explorer") return null;   // main Explorer window only
                // The resource name is the assembly's default namespace plus the file name. When
                // it is missing, s is null, the StreamReader constructor throws, and the catch
                // returns null, so no custom ribbon appears.
                using (var s = typeof(Connect).Assembly.GetManifestResourceStream("PstSearch.Addin.Ribbon.xml"))
                using (var r = new StreamReader(s, Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch (Exception ex) { Log.Write("GetCustomUI: " + ex.Message); return null; }
        }

        /// <summary>
        /// Turns the embedded 32-pixel PNG into the IPictureDisp that the ribbon expects for an
        /// image, using a non-public static method of AxHost found by reflection.
        /// </summary>
        public object GetSearchImage(object control)
        {
            try
            {
                using (var s = typeof(Connect).Assembly.GetManifestResourceStream("PstSearch.Addin.Ribbon32.png"))
                using (var bmp = new Bitmap(s))
                {
                    // When the method cannot be found, m is null and the Invoke below throws; the
                    // catch logs it and returns null, leaving the button without an image.
                    var m = typeof(AxHost).GetMethod("GetIPictureDispFromPicture",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    return m.Invoke(null, new object[] { bmp });
                }
            }
            catch (Exception ex) { Log.Write("GetSearchImage: " + ex.Message); return null; }
        }

        public void OnOpenSearch(object control) { ShowSearch(); }
        /// <summary>
        /// The empty argument string makes StartIndexerProcess add the --near window arguments
        /// itself.
        /// </summary>
        public void OnOpenIndexer(object control) { StartIndexer(""); }

        /// <summary>
        /// Reads the ribbon control's Id by late binding; any failure returns "", which the
        /// switches below treat as an unknown control.
        /// </summary>
        private static string CtrlId(object control)
        {
            try { return (string)control.GetType().InvokeMember("Id", BindingFlags.GetProperty, null, control, null); }
            catch { return ""; }
        }

        /// <summary>
        /// Unknown ids, including "" from a failed CtrlId, fall to the default label.
        /// </summary>
        public string GetLabel(object control)
        {
            switch (CtrlId(control))
            {
                case "PstSearchGroup": return "PST Search";
                case "PstSearchManage": return Loc.T("Ustawienia");
                // licensing group
                case "PstSearchLicGroup": return Loc.L("lic.menu.group");
                // Computed on every call, so after InvalidateRibbon the button reflects the
                // current licence state.
                case "PstSearchLicActivate": return LicenseService.Instance.RibbonLabel();
                case "PstSearchLicAccount": return Loc.L("lic.menu.account");
                default: return "PST Search";
            }
        }

        /// <summary>
        /// Only PstSearchManage gets its own screentip; every other control shares "PST Search".
        /// </summary>
        public string GetScreentip(object control)
        {
            return CtrlId(control) == "PstSearchManage" ? Loc.T("Ustawienia") : "PST Search";
        }

        /// <summary>
        /// Same split as GetScreentip: the manage button describes settings, all other controls
        /// describe the search.
        /// </summary>
        public string GetSupertip(object control)
        {
            return CtrlId(control) == "PstSearchManage"
                ? Loc.T("Otwiera okno ustawień: źródła indeksu (pliki PST i foldery), uruchamianie indeksowania, stan i język.")
                : Loc.T("Szybkie wyszukiwanie pełnotekstowe w wiadomościach i załącznikach (PDF, Word, Excel...) ze wszystkich zaindeksowanych plików PST.");
        }

        // --- UI thread ---

        private void ShowSearch()
        {
            Loc.Reload();   // pick up a language change made in the manage form without restarting Outlook
            try
            {
                lock (_sync)
                {
                    // Only one search window: if its thread is still alive the existing form is
                    // brought forward instead, or, while it is still being built, nothing is started.
                    if (_formThread != null && _formThread.IsAlive)
                    {
                        // _form can still be null while the new thread runs the SearchForm
                        // constructor; then nothing is posted and no second window is started.
                        var f = _form;
                        // BringUp is posted to the form's own thread; an exception here, such as
                        // from a form whose handle is gone, is swallowed.
                        if (f != null) try { f.BeginInvoke(new Action(f.BringUp)); } catch { }
                        return;
                    }
                    // Same pattern as the activation dialog: STA for WinForms, background so
                    // Outlook can exit, and a name that identifies the thread.
                    _formThread = new Thread(FormThreadProc);
                    _formThread.SetApartmentState(ApartmentState.STA);
                    _formThread.IsBackground = true;
                    _formThread.Name = "PstSearch UI";
                    _formThread.Start();
                }
            }
            catch (Exception ex)
            {
                // The message box is shown on the calling thread, which is the ribbon callback
                // thread.
                Log.Write("ShowSearch: " + ex);
                MessageBox.Show(Loc.T("Nie udało się otworzyć okna wyszukiwania:\n") + ex.Message,
                    Loc.T("Archiwum PST"));
            }
        }

        /// <summary>
        /// Body of the search window thread: create the form, publish it, run its loop, and on exit
        /// clear _form and queue the detaching of stores mounted for it.
        /// </summary>
        private void FormThreadProc()
        {
            try
            {
                Application.EnableVisualStyles();
                // CatchException with thread scope sends exceptions from this thread's message
                // loop to Application.ThreadException rather than letting them end the Outlook
                // process.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException, true);
                var f = new SearchForm(this);
                // The form is published only after its constructor finishes, so ShowSearch never
                // posts BringUp to a half-built window.
                lock (_sync) { _form = f; }
                Application.Run(f);
            }
            catch (Exception ex) { Log.Write("Okno wyszukiwania: " + ex); }
            finally
            {
                // _form is cleared before the unmount is queued; once the thread ends, IsAlive
                // turns false and ShowSearch can start a new window right away.
                lock (_sync) { _form = null; }
                // Detach ONLY what this add-in mounted itself. Off the UI thread so closing the window is instant.
                ThreadPool.QueueUserWorkItem(_ => UnmountOurs());
            }
        }

        /// <summary>Open a message on the UI thread; returns true if it was displayed.</summary>
        internal bool TryOpen(string entryId)
        {
            // ok is captured by the lambda and read after Invoke returns, since Invoke blocks the
            // caller until the delegate has run on the _ui thread.
            bool ok = false;
            var ui = _ui;
            if (ui == null) return false;
            ui.Invoke(new Action(() => { ok = TryOpenCore(entryId); }));
            return ok;
        }

        /// <summary>Reply, reply all or forward (mode = forward | reply | replyall). Several items can only be
        /// forwarded; they are embedded as attachments of a new message. Returns null on success.</summary>
        internal string TryCompose(string mode, System.Collections.Generic.IList<string> entryIds)
        {
            // The default stays as the closing message only when _ui is null; otherwise
            // ComposeCore's result replaces it, and null means the compose window was shown.
            string err = Loc.T("Outlook się zamyka.");
            var ui = _ui;
            if (ui == null) return err;
            ui.Invoke(new Action(() => { err = ComposeCore(mode, entryIds); }));
            return err;
        }

        /// <summary>Internet headers of a message (raw RFC822 block), or "" if unavailable.</summary>
        internal string GetHeaders(string entryId)
        {
            // Stays "" when _ui is null, when the id cannot be resolved, when the item is not a
            // MailItem, or when the property is missing or not a string.
            string res = "";
            var ui = _ui;
            if (ui == null) return res;
            ui.Invoke(new Action(() =>
            {
                object obj = null;
                try
                {
                    // Opening by entry id throws a COMException when the store is not mounted or
                    // the item has moved; the catch below logs it and leaves "".
                    obj = _app.Session.GetItemFromID(entryId);
                    var mail = obj as Outlook.MailItem;
                    if (mail != null)
                    {
                        var acc = mail.PropertyAccessor;
                        try
                        {
                            // The property is read by tag through the PropertyAccessor, which is
                            // released in the inner finally whether the read succeeds or not.
                            res = acc.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x007D001F") as string ?? "";
                        }
                        finally { try { Marshal.ReleaseComObject(acc); } catch { } }
                    }
                }
                catch (Exception ex) { Log.Write("GetHeaders: " + ex.Message); res = ""; }
                finally { if (obj != null)try { Marshal.ReleaseComObject(obj); } catch { } }
            }));
            return res;
        }

        /// <summary>
        /// Resolves every entry id first, then either runs Reply, ReplyAll or Forward on a single
        /// item or builds one new mail that embeds all items, and displays the result; the finally
        /// releases the fetched items and the result.
        /// </summary>
        private string ComposeCore(string mode, System.Collections.Generic.IList<string> entryIds)
        {
            var items = new System.Collections.Generic.List<object>();
            object result = null;
            try
            {
                // Items are collected before any compose action, so a single unresolvable id
                // cancels the whole operation.
                foreach (var eid in entryIds)
                {
                    object o = null;
                    try { o = _app.Session.GetItemFromID(eid); }
                    catch (COMException) { }
                    // An id that throws or returns null stops the loop with this message; the
                    // items already collected are still released in the finally.
                    if (o == null) return Loc.T("Nie udało się otworzyć wiadomości (mogła zostać przeniesiona lub usunięta z pliku PST).");
                    items.Add(o);
                }

                // An empty id list counts as success and shows nothing.
                if (items.Count == 0) return null;
                if (items.Count == 1)
                {
                    // Reply/forward on the original opens a real form pre-filled with the message.
                    var cmd = mode == "replyall" ? "ReplyAll" : (mode == "reply" ? "Reply" : "Forward");
                    // Late binding calls the method on whatever item type GetItemFromID returned,
                    // not only on MailItem.
                    result = items[0].GetType().InvokeMember(cmd, BindingFlags.InvokeMethod,
                        null, items[0], null);
                }
                else
                {
                    if (mode != "forward")
                        return null;   // reply to several at once is not meaningful
                    // For several items a new blank mail is created and each original is added as
                    // an embedded item; this cast throws if CreateItem does not return a MailItem,
                    // and the catch reports it.
                    var msg = (Outlook.MailItem)_app.CreateItem(Outlook.OlItemType.olMailItem);
                    result = msg;
                    foreach (var o in items)
                        msg.Attachments.Add(o, Outlook.OlAttachmentType.olEmbeddeditem);
                }

                // Display(false) opens the compose window without blocking the _ui thread.
                result.GetType().InvokeMember("Display", BindingFlags.InvokeMethod, null, result, new object[] { false });
                return null;
            }
            catch (Exception ex) { Log.Write("Compose(" + mode + "): " + ex.Message); return ex.Message; }
            finally
            {
                // The originals and the result wrapper are released here on both the success and
                // the error path.
                foreach (var o in items) { try { Marshal.ReleaseComObject(o); } catch { } }
                if (result != null) try { Marshal.ReleaseComObject(result); } catch { }
            }
        }

        /// <summary>Switch to the message's folder and select the message in that Outlook window.</summary>
        internal string TryReveal(string entryId)
        {
            // Opens the item's folder in an Outlook explorer and selects the item, falling back to
            // clearing the view filter and then to the folder's table views; returns null on
            // success or an error text.
            string err = Loc.T("Outlook się zamyka.");
            var ui = _ui;
            if (ui == null) return err;
            ui.Invoke(new Action(() =>
            {
                object obj = null;
                object parent = null;
                object explObj = null;
                try
                {
                    // A COMException here means the store is not mounted or the item is gone, and
                    // the localized reason is returned.
                    try { obj = _app.Session.GetItemFromID(entryId); }
                    catch (COMException) { err = Loc.T("Nie znaleziono wiadomości (plik PST nie jest podpięty albo mail został przeniesiony)."); return; }
                    if (obj == null) { err = Loc.T("Nie znaleziono wiadomości."); return; }
                    // Parent is read by late binding so any item type works; for a message it is
                    // the containing folder.
                    parent = obj.GetType().InvokeMember("Parent", BindingFlags.GetProperty, null, obj, null);

                    // ActiveExplorer is null when no explorer window is active; the fallback takes
                    // the first in Explorers, which is indexed from 1.
                    explObj = _app.ActiveExplorer();
                    if (explObj == null)
                    {
                        try { if (_app.Explorers.Count > 0) explObj = _app.Explorers[1]; } catch { }
                    }
                    Log.Write("TryReveal: start, explorer=" + (explObj != null ? "jest" : "brak") + ", folder=" + SafeStr(() => ((Outlook.MAPIFolder)parent).FolderPath));
                    // With no explorer at all, displaying the folder opens one, and ActiveExplorer
                    // is queried again to get it.
                    if (explObj == null)
                    {
                        var fld = parent as Outlook.MAPIFolder;
                        if (fld == null) { err = Loc.T("Brak otwartego okna Outlooka."); return; }
                        fld.Display();
                        explObj = _app.ActiveExplorer();
                        if (explObj == null) { err = Loc.T("Brak otwartego okna Outlooka."); return; }
                    }

                    // When Parent is not a folder this cast throws and the outer catch returns the
                    // exception message.
                    var folder = (Outlook.MAPIFolder)parent;
                    var explorer = (Outlook.Explorer)explObj;

                    // Switching the folder comes first; selection only works for items in the
                    // explorer's current folder.
                    explorer.CurrentFolder = folder;
                    try
                    {
                        if (explorer.WindowState == Outlook.OlWindowState.olMinimizedWindow)
                            explorer.WindowState = Outlook.OlWindowState.olNormalWindow;
                    }
                    catch { }
                    try { explorer.Activate(); } catch { }

                    // SelectIn returns null on success or the last error message after its
                    // retries.
                    string sel = SelectIn(explorer, obj);
                    if (sel == null) Log.Write("TryReveal: zaznaczono od razu");
                    if (sel != null)
                    {
                        Log.Write("TryReveal: " + sel);
                        // Most common cause: the view has a filter (e.g. "Unread messages") that hides the item.
                        // Clear it and try again.
                        string sel2 = null;
                        try
                        {
                            var currentView = explorer.CurrentView as Outlook.View;
                            // The filter is cleared and the view applied only when the current
                            // view has a non-empty filter.
                            if (currentView != null && !string.IsNullOrEmpty(currentView.Filter)) { currentView.Filter = ""; currentView.Apply(); }
                        }
                        catch { }
                        sel2 = SelectIn(explorer, obj);
                        if (sel2 != null)
                        {
                            Log.Write("TryReveal po zdjeciu filtra: " + sel2);
                            try
                            {
                                var currentView = explorer.CurrentView as Outlook.View;
                                Log.Write("TryReveal: widok=" + (currentView != null ? currentView.Name + " typ=" + currentView.ViewType.ToString() : "?") + ", folder=" + folder.FolderPath);
                            }
                            catch { }
                            // Some view types won't find the item (e.g. a grouped/conversation view
                            // that opens collapsed). Apply a table view and try once more before giving up.
                            bool ok = false;
                            try
                            {
                                var views = folder.Views;
                                int vc = views.Count;
                                // At most the first 12 views of the folder are tried, and the loop
                                // stops at the first table view in which the item can be selected.
                                for (int i = 1; i <= vc && i <= 12 && !ok; i++)
                                {
                                    Outlook.View vv = null;
                                    try { vv = views[i]; } catch { continue; }
                                    try
                                    {
                                        // Non-table views are skipped; an exception while applying
                                        // or selecting in a table view is logged and the next view
                                        // is tried.
                                        if (vv.ViewType != Outlook.OlViewType.olTableView) continue;
                                        vv.Apply();
                                        // About 300 ms of message pumping, six rounds of 50 ms,
                                        // gives the freshly applied view time to populate before
                                        // selecting.
                                        for (int k = 0; k < 6; k++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(50); }
                                        try { explorer.ClearSelection(); } catch { }
                                        explorer.AddToSelection(obj);
                                        Log.Write("TryReveal: zadzialalo w widoku " + vv.Name);
                                        ok = true;
                                    }
                                    catch (Exception ex2) { Log.Write("TryReveal widok " + vv.Name + ": " + ex2.Message); }
                                }
                            }
                            catch (Exception ex3) { Log.Write("TryReveal widoki: " + ex3.Message); }
                            if (!ok)
                            {
                                err = "~Folder jest pokazany w Outlooku, ale nie dało się zaznaczyć wiadomości w bieżącym widoku (np. widok konwersacji lub filtr). Poszukaj jej po temacie.";
                                return;
                            }
                        }
                    }
                    // The folder name is passed as the window caption prefix CenterSelection uses
                    // to pick the right Outlook window; SafeStr yields a "?" text on failure,
                    // which then matches no caption.
                    CenterSelection(SafeStr(() => folder.Name));
                    // Reached both when the first SelectIn worked and when the filter or view
                    // fallback selected the item.
                    err = null;
                }
                catch (Exception e) { err = e.Message; Log.Write("TryReveal: " + e.Message); }
            }));
            return err;
        }

        // The selected row can end up outside the visible viewport. Instead of pixel math on the row,
        // find the row list's HEIGHT and scroll a number of lines proportional to it.
        private void CenterSelection(string caption)
        {
            // Runs on the _ui thread inside TryReveal's Invoke, so the DoEvents pumping below
            // re-enters that thread's message loop.
            try
            {
                // Give the UI a beat.
                for (int p = 0; p < 5; p++) { Application.DoEvents(); Thread.Sleep(40); }
                // Only windows of this process are considered, since the add-in runs inside
                // Outlook.
                uint myPid = (uint)Process.GetCurrentProcess().Id;

                // Pick the MAIN Outlook window matching the folder caption (title usually starts with it);
                // otherwise the largest one.
                IntPtr main = IntPtr.Zero; long mainArea = 0;
                // Scores each visible top-level window of the matched class by area and adds 2^40
                // when its title starts with the caption. 2^40 is about 1.1e12, far above any
                // screen area (3840 x 2160 is about 8.3e6), so a caption match always beats a
                // larger non-matching window.
                EnumWindows((h, l) =>
                {
                    uint pid; GetWindowThreadProcessId(h, out pid);
                    if (pid != myPid || !IsWindowVisible(h)) return true;
                    var cls = new StringBuilder(64); GetClassName(h, cls, 64);
                    if (cls.ToString() != "rctrl_renwnd32") return true;
                    var title = new StringBuilder(256); GetWindowText(h, title, 256);
                    RECT rr; GetWindowRect(h, out rr);
                    // Area is computed in long so large multi-monitor sizes cannot overflow an
                    // int.
                    long a = ((long)(rr.Right - rr.Left)) * (rr.Bottom - rr.Top);
                    if (!string.IsNullOrEmpty(caption) &&
                        title.ToString().StartsWith(caption, StringComparison.OrdinalIgnoreCase)) a += (long)1 << 40;
                    // Strictly greater keeps the first window seen when two scores are equal.
                    if (a > mainArea) { mainArea = a; main = h; }
                    return true;
                }, IntPtr.Zero);
                if (main == IntPtr.Zero) { Log.Write("CenterSelection: nie znaleziono okna Outlooka (rctrl_renwnd32)"); return; }

                // best receives the largest visible child grid window of the chosen main window;
                // bestH is its height in pixels.
                IntPtr best = IntPtr.Zero; long bestArea = 0; int bestH = 0;
                var seen = new Dictionary<string, string>();
                EnumChildWindows(main, (h, l) =>
                {
                    var cl = new StringBuilder(64); GetClassName(h, cl, 64);
                    var cn = cl.ToString();
                    if (!IsWindowVisible(h)) return true;
                    RECT r; if (!GetWindowRect(h, out r)) return true;
                    int w = r.Right - r.Left, ht = r.Bottom - r.Top;
                    // Each visible child's class and size is recorded only for the log line
                    // written when no grid is found.
                    seen[cn + " " + w + "x" + ht] = "";
                    // Only the two grid class names count as the message list; other child windows
                    // are ignored.
                    if (cn != "SuperGrid" && cn != "OutlookGrid") return true;
                    long a = (long)w * ht;
                    if (a > bestArea) { bestArea = a; best = h; bestH = ht; }
                    return true;
                }, IntPtr.Zero);
                if (best == IntPtr.Zero)
                { Log.Write("CenterSelection: nie znaleziono listy. Okna: " + string.Join("; ", new List<string>(seen.Keys).ToArray())); return; }
                // Integer division: a 600-pixel list gives 600/2/45 = 6 lines, a 200-pixel list
                // gives 2, which Math.Max raises to 3.
                int rows = Math.Max(3, bestH / 2 / 45);   // lines to reach roughly the middle
                for (int i = 0; i < rows; i++) SendMessage(best, 0x0115, IntPtr.Zero, IntPtr.Zero);  // WM_VSCROLL, SB_LINEUP
                Log.Write("CenterSelection: przewinieto o " + rows + " wierszy (wysokosc listy " + bestH + ")");
            }
            catch (Exception ex) { Log.Write("CenterSelection: " + ex.Message); }
        }

        /// <summary>
        /// Unlike Safe, a failure yields "?" followed by the exception message, meant for log text.
        /// </summary>
        private static string SafeStr(Func<string> f) { try { return f(); } catch (Exception e) { return "?" + e.Message; } }

        /// <summary>
        /// Tries up to 12 times to make item the only selection in the explorer; returns null on
        /// the first success or the last error message.
        /// </summary>
        private static string SelectIn(Outlook.Explorer explorer, object item)
        {
            string err = "nieznany blad";
            // After a failed attempt the loop pumps messages for about 240 ms (4 x 60), so a
            // complete failure blocks the calling thread for roughly 2.9 seconds.
            for (int i = 0; i < 12; i++)
            {
                try
                {
                    // Clearing first keeps the target as the only selected item; a failure to
                    // clear does not stop the add.
                    try { explorer.ClearSelection(); } catch { }
                    explorer.AddToSelection(item);
                    return null;   // success
                }
                catch (Exception e) { err = e.Message; }
                // Outlook often needs a moment after switching folder (esp. a repopulating search folder).
                for (int k = 0; k < 4; k++) { Application.DoEvents(); Thread.Sleep(60); }
            }
            return err;
        }

        /// <summary>
        /// Runs on the _ui thread through TryOpen; false covers an unresolvable id, a null item and
        /// a failing Display.
        /// </summary>
        private bool TryOpenCore(string entryId)
        {
            object obj;
            try { obj = _app.Session.GetItemFromID(entryId); }
            catch (COMException) { return false; }   // store not mounted / item removed
            if (obj == null) return false;
            try
            {
                // Display(false) opens the item non-modally, so the _ui thread is not held while
                // the message is open.
                obj.GetType().InvokeMember("Display", BindingFlags.InvokeMethod, null, obj, new object[] { false });
                return true;
            }
            catch (Exception ex) { Log.Write("Display: " + ex.Message); return false; }
            finally { try { Marshal.ReleaseComObject(obj); } catch { } }
        }

        /// <summary>Mount a PST in the current profile. Returns null on success.</summary>
        internal string Mount(string path)
        {
            // null means success; an AddStoreEx failure returns its exception message.
            string err = null;
            var ui = _ui;
            if (ui == null) return Loc.T("Outlook się zamyka.");
            ui.Invoke(new Action(() =>
            {
                // Mounts unconditionally and records no ownership, unlike EnsureMounted; a store
                // EnsureMounted attached earlier now stays attached when the window closes.
                try { _app.Session.AddStoreEx(path, Outlook.OlStoreType.olStoreUnicode); lock (_ourMounts) { _ourMounts.Remove(path); } }
                catch (Exception ex) { err = ex.Message; }
            }));
            return err;
        }

        /// <summary>
        /// True when any store in the session has a file path equal to path after GetFullPath,
        /// ignoring case; stores without a file path never match. It must run on the _ui thread.
        /// </summary>
        private bool IsMountedCore(string path)
        {
            string full;
            // When path cannot be normalized the raw string is compared instead.
            try { full = Path.GetFullPath(path); } catch { full = path; }
            var stores = _app.Session.Stores;
            try
            {
                foreach (Outlook.Store s in stores)
                {
                    try
                    {
                        var fp = s.FilePath;
                        // The finally below releases each store, including the one that matched
                        // when returning true.
                        if (!string.IsNullOrEmpty(fp) && string.Equals(Path.GetFullPath(fp), full, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                    finally { try { Marshal.ReleaseComObject(s); } catch { } }
                }
            }
            finally { try { Marshal.ReleaseComObject(stores); } catch { } }
            return false;
        }

        /// <summary>Mount a .pst unless it is already mounted. Records ownership so it is
        /// detached when the search window closes (UnmountOurs). Returns null on success.</summary>
        internal string EnsureMounted(string path)
        {
            // Runs the check and the mount as one step on the _ui thread, so no other bridge call
            // mounts the same file in between.
            string err = Loc.T("Outlook się zamyka.");
            var ui = _ui;
            if (ui == null) return err;
            ui.Invoke(new Action(() =>
            {
                try
                {
                    // An already mounted store, for example one the user opened, is reported as
                    // success and is not recorded, so UnmountOurs never detaches it.
                    if (IsMountedCore(path)) { err = null; return; }
                    _app.Session.AddStoreEx(path, Outlook.OlStoreType.olStoreUnicode);
                    // The raw path is recorded; UnmountOurs normalizes it with GetFullPath when
                    // matching stores.
                    lock (_ourMounts) { _ourMounts.Add(path); }
                    err = null;
                }
                catch (Exception ex) { err = ex.Message; }
            }));
            return err;
        }

        /// <summary>Detach the stores WE mounted (skips the primary store and stores
        /// the user added themselves). COM work runs on the UI thread.</summary>
        internal void UnmountOurs()
        {
            // Snapshots and empties _ourMounts under its lock, then removes each recorded store
            // from the session on the _ui thread, logging failures per path.
            var ui = _ui;
            if (ui == null) return;
            List<string> paths;
            // Paths added after this snapshot stay in the set for the next call.
            lock (_ourMounts) { paths = new List<string>(_ourMounts); _ourMounts.Clear(); }
            // With nothing recorded the call returns without any Invoke.
            if (paths.Count == 0) return;
            try
            {
                ui.Invoke(new Action(() =>
                {
                    foreach (var p in paths)
                    {
                        try
                        {
                            var full = Path.GetFullPath(p);
                            var stores = _app.Session.Stores;
                            Outlook.Store found = null;
                            try
                            {
                                foreach (Outlook.Store s in stores)
                                {
                                    // The first store whose normalized path matches is kept
                                    // unreleased for RemoveStore below; every other store is
                                    // released at once.
                                    try { var fp = s.FilePath; if (found == null && !string.IsNullOrEmpty(fp) && string.Equals(Path.GetFullPath(fp), full, StringComparison.OrdinalIgnoreCase)) { found = s; continue; } } catch { }
                                    try { Marshal.ReleaseComObject(s); } catch { }
                                }
                            }
                            finally { try { Marshal.ReleaseComObject(stores); } catch { } }
                            if (found != null)
                            {
                                // RemoveStore takes the store's root folder; root and store are
                                // released in the finally whether the removal succeeds or not.
                                var root = found.GetRootFolder();
                                try { _app.Session.RemoveStore(root); }
                                finally { try { Marshal.ReleaseComObject(root); } catch { } try { Marshal.ReleaseComObject(found); } catch { } }
                            }
                        }
                        catch (Exception ex) { Log.Write("Odpinanie " + p + ": " + ex.Message); }
                    }
                }));
            }
            catch (Exception ex) { Log.Write("UnmountOurs: " + ex.Message); }
        }

        /// <summary>Categories defined in Outlook (name + color). UI thread.</summary>
        internal List<CategoryInfo> GetCategories()
        {
            // An empty list is returned when Outlook is closing or when reading categories fails;
            // a single category that throws is skipped.
            var res = new List<CategoryInfo>();
            var ui = _ui;
            if (ui == null) return res;
            ui.Invoke(new Action(() =>
            {
                try
                {
                    var cats = _app.Session.Categories;
                    try
                    {
                        foreach (Outlook.Category c in cats)
                        {
                            try
                            {
                                // Color is the Outlook category color enum stored as its integer
                                // value.
                                try { res.Add(new CategoryInfo { Name = c.Name, Color = (int)c.Color }); }
                                catch { }
                            }
                            finally { try { Marshal.ReleaseComObject(c); } catch { } }
                        }
                    }
                    finally { try { Marshal.ReleaseComObject(cats); } catch { } }
                }
                catch (Exception ex) { Log.Write("GetCategories: " + ex.Message); }
            }));
            return res;
        }

        /// <summary>Full message details for the preview pane (addresses, categories, attachments,
        /// body), or null when the store is gone. UI thread.</summary>
        internal MailPreview GetPreview(string entryId)
        {
            // null when Outlook is closing, when the id cannot be resolved, when the item is not a
            // MailItem, or when building the preview throws.
            MailPreview res = null;
            var ui = _ui;
            if (ui == null) return null;
            ui.Invoke(new Action(() =>
            {
                object obj = null;
                // A COMException returns from the lambda with res still null, so the preview stays
                // empty.
                try { obj = _app.Session.GetItemFromID(entryId); }
                catch (COMException) { return; }   // store unmounted / item removed - leave preview empty

                var mail = obj as Outlook.MailItem;
                if (mail == null)
                {
                    try { if (obj != null) Marshal.ReleaseComObject(obj); } catch { }
                    return;
                }
                try
                {
                    var r = new MailPreview();
                    r.Subject = Safe(() => mail.Subject);
                    var dn = Safe(() => mail.SenderName);
                    // The sender's address is used here only when the sender address type is
                    // "SMTP"; other senders get "" here and are resolved by CollectAddresses.
                    var ed = Safe(() => mail.SenderEmailType) == "SMTP" ? Safe(() => mail.SenderEmailAddress) : "";
                    // With display name N and SMTP address A the result is "N <A>"; when A is
                    // empty or equals N ignoring case it is N, or A when N is empty.
                    r.From = string.IsNullOrEmpty(ed) || string.Equals(dn, ed, StringComparison.OrdinalIgnoreCase)
                        ? (string.IsNullOrEmpty(dn) ? ed : dn) : dn + " <" + ed + ">";
                    r.To = Safe(() => mail.To);
                    r.Cc = Safe(() => mail.CC);
                    // Reliable addresses (MAPI) for click -> New mail/reply to a specific person.
                    try { CollectAddresses(mail, r, ed); }
                    catch (Exception ex) { Log.Write("GetPreview adresy: " + ex.Message); }
                    // If we couldn't give the From a resolved address (common for old Exchange X.500 senders),
                    // use the real address we found so a single click can still start a new mail.
                    if (r.FromAddrs.Count > 0 && (r.From ?? "").IndexOf('@') < 0)
                        r.From = r.From + " <" + r.FromAddrs[0] + ">";
                    // MinValue has year 1, so a failed ReceivedTime read falls into the range
                    // check and tries SentOn.
                    var d = DateTime.MinValue;
                    try { d = mail.ReceivedTime; } catch { }
                    // Dates outside the years 1900 to 3000 are treated as unset; if SentOn is also
                    // outside, Date is "".
                    if (d.Year < 1900 || d.Year > 3000) { try { d = mail.SentOn; } catch { } }
                    // Formatted with the fixed pattern "yyyy-MM-dd HH:mm", independent of the
                    // user's date settings.
                    r.Date = d.Year < 1900 || d.Year > 3000 ? "" : d.ToString("yyyy-MM-dd HH:mm");
                    r.Categories = Safe(() => mail.Categories);
                    try { r.Unread = mail.UnRead; } catch { }
                    try { r.Flag = (int)mail.FlagStatus; } catch { }
                    try { r.Importance = (int)mail.Importance; } catch { }
                    var body = Safe(() => mail.Body);
                    if (string.IsNullOrWhiteSpace(body))
                    {
                        // HTML-only message: strip tags so the pane shows something readable.
                        var html = Safe(() => mail.HTMLBody);
                        // Script and style blocks are removed with their content first, then every
                        // remaining tag becomes a space, and entities are decoded last:
                        // "<p>a&amp;b</p>" becomes " a&b ".
                        if (!string.IsNullOrEmpty(html))
                            body = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(
                                System.Text.RegularExpressions.Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", " ",
                                    System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase),
                                @"<[^>]+>", " "));
                    }
                    // Body is never null for the caller.
                    r.Body = body ?? "";
                    Outlook.Attachments att = null;
                    try
                    {
                        att = mail.Attachments;
                        // Attachment file names only; a name that fails to read is skipped and
                        // each attachment object is released.
                        foreach (Outlook.Attachment a in att)
                        {
                            try { try { r.Attachments.Add(a.FileName); } catch { } }
                            finally { try { Marshal.ReleaseComObject(a); } catch { } }
                        }
                    }
                    catch { }
                    finally { try { if (att != null) Marshal.ReleaseComObject(att); } catch { } }
                    // res is set only after every field is filled; an exception above leaves it
                    // null.
                    res = r;
                }
                catch (Exception ex) { Log.Write("GetPreview: " + ex.Message); }
                finally { try { Marshal.ReleaseComObject(mail); } catch { } }
            }));
            return res;
        }

        /// <summary>
        /// Both a null result and an exception become "", so callers can compare and concatenate
        /// without null checks.
        /// </summary>
        private static string Safe(Func<string> f)
        {
            try { return f() ?? ""; } catch { return ""; }
        }

        // PR_SMTP_ADDRESS (recipient / address entry).
        private const string PrSmtp = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        /// <summary>
        /// Returns the item property as a string, or null when it is missing, not a string, or the
        /// read fails; the accessor is released either way.
        /// </summary>
        private static string ItemProp(Outlook.MailItem m, string tag)
        {
            Outlook.PropertyAccessor pa = null;
            try { pa = m.PropertyAccessor; return pa.GetProperty(tag) as string; }
            catch { return null; }
            finally { try { if (pa != null) Marshal.ReleaseComObject(pa); } catch { } }
        }

        /// <summary>Fill r.FromAddrs / ToAddrs / CcAddrs with resolved SMTP addresses (used to start a new
        /// mail with a proper To when the sender is an X.500 entry that has no usable address).</summary>
        private static void CollectAddresses(Outlook.MailItem m, MailPreview r, string senderSmtp)
        {
            // The sender address is taken from the first non-empty source in order: the SMTP
            // address passed in, two further item properties read by tag, the sender entry's SMTP
            // property, its Exchange user's primary SMTP address, and finally a From: line in the
            // stored headers.
            string from = senderSmtp;
            if (string.IsNullOrEmpty(from)) from = ItemProp(m, "http://schemas.microsoft.com/mapi/proptag/0x5D01001F");
            if (string.IsNullOrEmpty(from)) from = ItemProp(m, "http://schemas.microsoft.com/mapi/proptag/0x5D02001F");
            // Sender is released in the finally; errors from the Exchange lookup are swallowed so
            // the header fallback can still run.
            if (string.IsNullOrEmpty(from))
            {
                Outlook.AddressEntry sender = null;
                try
                {
                    sender = m.Sender;
                    string s = sender == null ? null : sender.PropertyAccessor.GetProperty(PrSmtp) as string;
                    if (string.IsNullOrEmpty(s) && sender != null)
                    {
                        var eu = sender.GetExchangeUser();
                        if (eu != null) s = eu.PrimarySmtpAddress;
                    }
                    if (!string.IsNullOrEmpty(s)) from = s;
                }
                catch { }
                finally { try { if (sender != null) Marshal.ReleaseComObject(sender); } catch { } }
            }
            if (string.IsNullOrEmpty(from))
            {
                var hdrs = ItemProp(m, "http://schemas.microsoft.com/mapi/proptag/0x007D001E");
                if (!string.IsNullOrEmpty(hdrs))
                {
                    var hm = System.Text.RegularExpressions.Regex.Match(hdrs, @"(?im)^From:[^\r\n]*?([A-Za-z0-9._%+\-']+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,})");
                    if (hm.Success) from = hm.Groups[1].Value;
                }
            }
            // At most one sender address is added to FromAddrs.
            if (!string.IsNullOrEmpty(from)) r.FromAddrs.Add(from);

            // Display strings for the To and Cc recipients, joined into ToDisp and CcDisp at the
            // end.
            var toN = new List<string>();
            var ccN = new List<string>();
            Outlook.Recipients rcs = null;
            try
            {
                rcs = m.Recipients;
                foreach (Outlook.Recipient rc in rcs)
                {
                    try
                    {
                        string e = null;
                        try { e = rc.PropertyAccessor.GetProperty(PrSmtp) as string; } catch { }
                        if (string.IsNullOrEmpty(e))
                        {
                            try
                            {
                                // Only a genuine RFC822 address; legacy Exchange recipients have the X.500 DN
                                // /o=...  as Address, which must never be used as a real address.
                                var ad = rc.Address;
                                if (ad != null && ad.IndexOf('@') > 0 && ad.IndexOf('/') < 0) e = ad;
                            }
                            catch { }
                        }
                        string nm = null; try { nm = rc.Name; } catch { }
                        // Same rule as the From line: "name <address>", or just the address when
                        // the name is empty or equal to it, or just the name when no address was
                        // found.
                        string disp = string.IsNullOrEmpty(e) ? nm : (string.IsNullOrEmpty(nm) || string.Equals(nm, e, StringComparison.OrdinalIgnoreCase) ? e : nm + " <" + e + ">");
                        int t = rc.Type;   // 1=To, 2=Cc, 3=Bcc
                        // Only To and Cc recipients are collected; Bcc and any other type are
                        // skipped.
                        if (t == (int)Outlook.OlMailRecipientType.olTo)
                        {
                            if (!string.IsNullOrEmpty(e)) r.ToAddrs.Add(e);
                            if (!string.IsNullOrEmpty(disp)) toN.Add(disp);
                        }
                        else if (t == (int)Outlook.OlMailRecipientType.olCC)
                        {
                            if (!string.IsNullOrEmpty(e)) r.CcAddrs.Add(e);
                            if (!string.IsNullOrEmpty(disp)) ccN.Add(disp);
                        }
                    }
                    catch { }
                    finally { try { Marshal.ReleaseComObject(rc); } catch { } }
                }
            }
            catch { }
            finally { try { if (rcs != null) Marshal.ReleaseComObject(rcs); } catch { } }
            // Recipient display strings are joined with "; ", and an empty list gives "".
            r.ToDisp = string.Join("; ", toN.ToArray());
            r.CcDisp = string.Join("; ", ccN.ToArray());
        }

        /// <summary>Apply a change to one mail item (UI thread). The item is saved after the
        /// change and its new state is returned.</summary>
        internal ItemState ChangeItem(string entryId, Action<Outlook.MailItem> change)
        {
            // Error starts as the closing message and is set to null only after change, Save and
            // the state reads succeed.
            var st = new ItemState { Error = Loc.T("Outlook się zamyka.") };
            var ui = _ui;
            if (ui == null) return st;
            ui.Invoke(new Action(() =>
            {
                object obj = null;
                try { obj = _app.Session.GetItemFromID(entryId); }
                catch (COMException) { st.Error = Loc.T("Nie znaleziono wiadomości (plik PST nie jest podpięty albo mail został przeniesiony)."); return; }

                var mail = obj as Outlook.MailItem;
                if (mail == null)
                {
                    st.Error = Loc.T("To nie jest zwykła wiadomość.");
                    try { if (obj != null) Marshal.ReleaseComObject(obj); } catch { }
                    return;
                }
                try
                {
                    // The caller's delegate runs on the _ui thread; if it throws, Save is skipped
                    // and its message is returned in Error.
                    change(mail);
                    // The state fields below are read after Save, so they reflect what was stored.
                    mail.Save();
                    try { st.Unread = mail.UnRead; } catch { }
                    st.Categories = Safe(() => mail.Categories);
                    try { st.Flag = (int)mail.FlagStatus; } catch { }
                    try { st.Importance = (int)mail.Importance; } catch { }
                    // LastModTicks holds UTC ticks so it compares independently of the local time
                    // zone.
                    try { st.LastModTicks = mail.LastModificationTime.ToUniversalTime().Ticks; } catch { }
                    st.Error = null;
                }
                catch (Exception ex) { st.Error = ex.Message; Log.Write("ChangeItem: " + ex.Message); }
                finally { try { Marshal.ReleaseComObject(mail); } catch { } }
            }));
            return st;
        }

        /// <summary>
        /// Both comma and semicolon are accepted as separators when splitting a categories string.
        /// </summary>
        private static readonly char[] CatSeparators = new char[] { ',', ';' };

        /// <summary>Add or remove one category in a categories string.</summary>
        internal static string ToggleCategory(string current, string name, bool add)
        {
            // Rebuilds the list without blanks and without any occurrence of name, ignoring case,
            // then appends name when add is true, so name ends up at most once and last.
            var cats = new List<string>();
            foreach (var c in (current ?? "").Split(CatSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                var v = c.Trim();
                // Other duplicate names are kept; only entries equal to name are dropped.
                if (v.Length > 0 && !string.Equals(v, name, StringComparison.OrdinalIgnoreCase))
                    cats.Add(v);
            }
            if (add) cats.Add(name);
            // Joins with the current culture's list separator plus a space: with "," as separator,
            // "Red, Blue;Green" minus "blue" gives "Red, Green", and adding "blue" gives "Red,
            // Green, blue".
            return string.Join(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator + " ", cats.ToArray());
        }

        /// <summary>Write the .pst stores of the current profile (the default one marked) to the store registry. UI thread.</summary>
        private void WriteProfileStores()
        {
            // Builds the list of .pst files in the session, marks the one whose normalized path
            // equals the default store's, and hands it to ProfileStores.Write; it runs on the _ui
            // thread.
            try
            {
                string def = "";
                try
                {
                    var ds = _app.Session.DefaultStore;
                    if (ds != null)
                    {
                        // Both this path and each store path are passed through AppConfig.Norm
                        // before the case-insensitive comparison.
                        def = AppConfig.Norm(ds.FilePath ?? "");
                        Marshal.ReleaseComObject(ds);
                    }
                }
                catch { }

                var list = new List<ProfileStores.Item>();
                var stores = _app.Session.Stores;
                // Stores are indexed from 1; Count is read again on every pass of the loop.
                for (int i = 1; i <= stores.Count; i++)
                {
                    Outlook.Store s = null;
                    try
                    {
                        s = stores[i];
                        var fp = s.FilePath;
                        // Only stores with a file path ending in .pst are listed; other stores and
                        // those that throw are skipped.
                        if (!string.IsNullOrEmpty(fp) && fp.EndsWith(".pst", StringComparison.OrdinalIgnoreCase))
                            list.Add(new ProfileStores.Item { Path = fp, IsDefault = string.Equals(AppConfig.Norm(fp), def, StringComparison.OrdinalIgnoreCase) });
                    }
                    catch { }
                    finally { if (s != null) try { Marshal.ReleaseComObject(s); } catch { } }
                }
                try { Marshal.ReleaseComObject(stores); } catch { }
                // The list is written even when empty.
                ProfileStores.Write(list);
            }
            catch (Exception ex) { Log.Write("WriteProfileStores: " + ex.Message); }
        }

        /// <summary>Launch the indexer; true if it was started.</summary>
        internal bool StartIndexer(string args) { return StartIndexerProcess(args) != null; }

        /// <summary>Launch the indexer and return its process (null if it could not be started).</summary>
        internal Process StartIndexerProcess(string args)
        {
            try
            {
                // Refresh the store registry (cheap COM enumeration) so the indexer's default tab is current.
                // The full mounted list is written here, on the Outlook main-thread context.
                try { var ui = _ui; if (ui != null) ui.Invoke(new Action(WriteProfileStores)); } catch { }

                // The indexer is expected next to the add-in's assemblies in AppPaths.BinDir.
                var exe = Path.Combine(AppPaths.BinDir, "PstSearch.Indexer.exe");
                if (!File.Exists(exe))
                {
                    MessageBox.Show(Loc.T("Nie znaleziono pliku:\n") + exe, Loc.T("Archiwum PST"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }

                // Window-placement arguments are added only when the caller passes none; explicit
                // arguments are passed unchanged.
                if (string.IsNullOrEmpty(args))
                {
                    // Pass the search window (or else the foreground window) for the indexer to open near.
                    SearchForm f = _form;
                    long win = 0;
                    try
                    {
                        // The form's handle and state are read on the form's own thread; a hidden
                        // or minimized form leaves win at 0.
                        if (f != null && !f.IsDisposed)
                            f.Invoke(new Action(() =>
                            {
                                if (f.IsHandleCreated && f.Visible && f.WindowState != FormWindowState.Minimized)
                                    win = f.Handle.ToInt64();
                            }));
                    }
                    catch { }
                    // The handle is passed as a decimal 64-bit number; the search window adds
                    // --like, while the foreground fallback passes only --near.
                    if (win != 0) args = "--near " + win + " --like";
                    else
                    {
                        // When no usable search window exists, whatever window is in front is
                        // passed instead; a zero handle adds no arguments.
                        try { long fg = GetForegroundWindow().ToInt64(); if (fg != 0) args = "--near " + fg; }
                        catch { }
                    }
                }
                // UseShellExecute is false so the exe path and arguments go straight to process
                // creation, with BinDir as the working directory.
                return Process.Start(new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppPaths.BinDir
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(Loc.T("Nie udało się uruchomić indeksera:\n") + ex.Message, Loc.T("Archiwum PST"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Callback for EnumWindows and EnumChildWindows; returning true continues the enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr h, IntPtr l);

        [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr parent, EnumWindowsProc cb, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr h, System.Text.StringBuilder sb, int max);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        /// <summary>
        /// Four ints in this order match the Win32 RECT layout that GetWindowRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
        /// <summary>
        /// Used with a zero lParam, so the scroll message goes to the window itself rather than to
        /// a scroll bar control.
        /// </summary>
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
        /// <summary>
        /// The return value is the thread id; only the out process id is used by CenterSelection.
        /// </summary>
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr h, System.Text.StringBuilder sb, int max);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
    }
}
