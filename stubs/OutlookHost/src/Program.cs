// Stand-in: does Outlook's part for the add-in (no Outlook here). The host example and no more:
// mounts the store files given as arguments, loads Connect and shows the ribbon's buttons.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using PstSearch.Addin;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    /// <summary>The ribbon control handed to the callbacks (Connect reads Id late-bound).</summary>
    public sealed class RibbonControl
    {
        /// <summary>
        /// Office's IRibbonControl also carries Context and Tag; this stub carries only Id, so a
        /// callback that reads either of those finds no such member here.
        /// </summary>
        public string Id { get; set; }
    }

    /// <summary>The IRibbonUI handed to onLoad: Invalidate re-reads the labels.</summary>
    public sealed class RibbonUI
    {
        private readonly Action _refresh;
        public RibbonUI(Action refresh) { _refresh = refresh; }
        /// <summary>
        /// All label, tip and size readers run again at once. Office's IRibbonUI.Invalidate only
        /// marks cached values stale and calls the get callbacks again when the controls are next
        /// shown. This stub also has no InvalidateControl or ActivateTab.
        /// </summary>
        public void Invalidate() { _refresh(); }
    }

    internal sealed class HostForm : Form
    {
        private readonly Outlook.Application _app;
        private readonly Connect _connect = new Connect();
        private readonly List<Action> _labels = new List<Action>();
        private readonly ToolTip _tip = new ToolTip();
        private readonly FlowLayoutPanel _ribbon = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(6), WrapContents = false };
        private Array _custom = new object[0];

        public HostForm(Outlook.Application app)
        {
            _app = app;
            Text = "Outlook (stand-in)";
            ClientSize = new Size(420, 110);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(_ribbon);
            Load += (s, e) => Startup();
            FormClosed += (s, e) =>
            {
                _connect.OnBeginShutdown(ref _custom);
                _connect.OnDisconnection(ExtDisconnectMode.ext_dm_HostShutdown, ref _custom);
            };
        }

        // On the UI thread, as Outlook does: OnConnection, the ribbon, OnStartupComplete.
        private void Startup()
        {
            _connect.OnConnection(_app, ExtConnectMode.ext_cm_Startup, null, ref _custom);
            var xml = _connect.GetCustomUI("Microsoft.Outlook.Explorer");
            if (xml != null) BuildRibbon(XDocument.Parse(xml).Root);
            _connect.OnStartupComplete(ref _custom);
        }

        private void BuildRibbon(XElement root)
        {
            foreach (var g in root.Descendants().Where(x => x.Name.LocalName == "group"))
            {
                var box = new GroupBox();
                var row = new FlowLayoutPanel { AutoSize = true, Location = new Point(4, 18), WrapContents = false };
                box.Controls.Add(row);
                Bind(g, l => box.Text = l, null);
                foreach (var b in g.Elements().Where(x => x.Name.LocalName == "button"))
                {
                    var btn = new Button { AutoSize = true, Height = (string)b.Attribute("size") == "large" ? 60 : 28 };
                    var ctl = new RibbonControl { Id = (string)b.Attribute("id") };
                    var action = (string)b.Attribute("onAction");
                    btn.Click += (s, e) => Call(action, ctl);
                    Bind(b, l => btn.Text = l, t => _tip.SetToolTip(btn, t));
                    row.Controls.Add(btn);
                }
                _ribbon.Controls.Add(box);
                _labels.Add(() => box.Size = row.PreferredSize + new Size(10, 24));
            }
            _labels.Add(() => ClientSize = _ribbon.PreferredSize);
            _labels.ForEach(a => a());
            var onLoad = (string)root.Attribute("onLoad");
            if (onLoad != null) Call(onLoad, new RibbonUI(() => _labels.ForEach(a => a())));
        }

        // Reads label and tips now and again on each Invalidate, from the callbacks the XML names.
        private void Bind(XElement e, Action<string> label, Action<string> tip)
        {
            var ctl = new RibbonControl { Id = (string)e.Attribute("id") };
            Action read = () =>
            {
                label(Read(e, "label", "getLabel", ctl));
                if (tip != null)
                    tip((Read(e, "screentip", "getScreentip", ctl) + "\n" + Read(e, "supertip", "getSupertip", ctl)).Trim());
            };
            _labels.Add(read);
        }

        private string Read(XElement e, string attr, string callback, RibbonControl ctl)
        {
            var cb = (string)e.Attribute(callback);
            return cb != null ? Call(cb, ctl) as string ?? "" : (string)e.Attribute(attr) ?? "";
        }

        private object Call(string name, object arg)
        {
            try { return _connect.GetType().GetMethod(name).Invoke(_connect, new object[] { arg }); }
            catch (Exception ex)
            {
                var msg = name + ": " + (ex.InnerException ?? ex).Message;
                Console.WriteLine("OutlookStandIn: " + msg);
                MessageBox.Show(this, msg, Text);
                return null;
            }
        }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var app = new Outlook.Application();
            var ns = app.GetNamespace("MAPI");
            // The profile becomes the stores given, even when a saved store's file is gone; the first mounted is the stand-in's default store.
            if (args.Length > 0)
                new Outlook.Profile { D = Outlook.Profile.Load().D, Stores = new List<string>(), Default = null }.Save();
            foreach (var a in args)
                ns.AddStoreEx(Path.GetFullPath(a), Outlook.OlStoreType.olStoreUnicode);
            Application.EnableVisualStyles();
            Application.Run(new HostForm(app));
        }
    }
}
