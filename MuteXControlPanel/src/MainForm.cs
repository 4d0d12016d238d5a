/*
 * The classic WinForms control panel window, with Status, Troubleshoot and Licence tabs built
 * entirely in code. The constructor builds each tab through the layout helpers at the bottom and
 * then fills all three synchronously. Once the window is shown, the licence re-check and the
 * update check run in the background and report back through BeginInvoke. A troubleshooting fix
 * also runs on a worker thread and then rebuilds both the Troubleshoot and Status pages.
 * _updateText carries the latest update message, so a Status refresh shows that message again
 * instead of losing it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace MuteXControlPanel
{
    /// <summary>
    /// The classic control panel (<c>--classic-ui</c>): Status, Troubleshoot and Licence pages.
    /// Each page has one Fill method, and Refresh buttons call it again.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The seat name is only displayed; when it is null or empty, the Status page shows "none".
        /// </summary>
        private readonly string _seat;
        private readonly SeatBundle _bundle;
        private readonly TabControl _tabs;
        private readonly FlowLayoutPanel _pnlFindings;
        private readonly Label _lblDriver, _lblMics, _lblStatusLicence, _lblStatusDetail, _lblStatusWarning,
            _lblSeat, _lblUpdate, _lblSummary, _lblHeadline, _lblDetail, _lblWarning, _lblCompany,
            _lblExpiry, _lblKey, _lblServer, _lblGateError;
        private readonly Button _btnRemove;
        /// <summary>
        /// FillStatus copies this into the Updates line, so the placeholder stays until
        /// CheckForUpdate replaces both this field and the label on the UI thread.
        /// </summary>
        private string _updateText = "Checking for updates…";

        private static readonly Color Good = Color.FromArgb(30, 140, 70);

        public MainForm(string activatedSeat, SeatBundle bundle)
        {
            _seat = activatedSeat;
            // Substituting an empty bundle means Troubleshoot.RunAll always receives a bundle
            // object.
            _bundle = bundle ?? new SeatBundle();

            Text = "MuteX Control Panel";
            ClientSize = new Size(720, 540);
            MinimumSize = new Size(560, 420);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Brand.CardBg;
            ForeColor = Brand.Ink;
            Font = new Font("Segoe UI", 9.5f);

            // _tabs must exist before any Page call, because Page adds its tab to it.
            _tabs = new TabControl { Name = "tabs", Dock = DockStyle.Fill, Padding = new Point(14, 5) };
            Controls.Add(_tabs);

            // Status
            var status = Page("Status", "pnlStatus");
            Heading(status, "Noise cancellation driver");
            _lblDriver = Line(status, "lblDriver");
            Heading(status, "Microphones");
            _lblMics = Line(status, "lblMics");
            Heading(status, "Licence");
            _lblStatusLicence = Line(status, "lblStatusLicence");
            _lblStatusLicence.Font = new Font("Segoe UI Semibold", 9.5f);
            _lblStatusDetail = Line(status, "lblStatusDetail");
            _lblStatusWarning = Line(status, "lblStatusWarning");
            _lblStatusWarning.ForeColor = Brand.Bad;
            Heading(status, "Seat signed in");
            _lblSeat = Line(status, "lblSeat");
            Heading(status, "Updates");
            _lblUpdate = Line(status, "lblUpdate");
            Buttons(status, Btn("btnRefreshStatus", "Refresh", (s, e) => FillStatus()));

            // Troubleshoot: a fixed bar on top, and the findings scroll beneath it.
            var tpTrouble = new TabPage("Troubleshoot") { Name = "tabTroubleshoot", BackColor = Brand.CardBg, Padding = new Padding(12) };
            // The fill panel is added before the top bar, which lets docking give the bar its
            // strip first and leaves the rest of the tab to the scrolling findings.
            _pnlFindings = Flow("pnlFindings");
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(0, 0, 0, 8) };
            bar.Controls.Add(Btn("btnRefresh", "Refresh", (s, e) => FillTroubleshoot()));
            _lblSummary = new Label { Name = "lblSummary", AutoSize = true, ForeColor = Brand.Muted, Margin = new Padding(10, 9, 0, 0) };
            bar.Controls.Add(_lblSummary);
            tpTrouble.Controls.Add(_pnlFindings);
            tpTrouble.Controls.Add(bar);
            _tabs.TabPages.Add(tpTrouble);

            // Licence
            var lic = Page("Licence", "pnlLicence");
            _lblHeadline = Line(lic, "lblHeadline");
            _lblHeadline.Font = new Font("Segoe UI", 13f, FontStyle.Bold);
            _lblDetail = Line(lic, "lblDetail");
            _lblWarning = Line(lic, "lblWarning");
            _lblWarning.ForeColor = Brand.Bad;
            _lblCompany = Line(lic, "lblCompany");
            _lblExpiry = Line(lic, "lblExpiry");
            _lblKey = Line(lic, "lblKey");
            _lblServer = Line(lic, "lblServer");
            _lblServer.ForeColor = Brand.Muted;
            _lblGateError = Line(lic, "lblGateError");
            _lblGateError.ForeColor = Brand.Bad;
            // This button is kept in a field so that ShowLicence can enable it only while the
            // licence record is activated.
            _btnRemove = Btn("btnRemove", "Remove", (s, e) => RemoveKey());
            Buttons(lic, Btn("btnEnterKey", "Enter a licence key", (s, e) => EnterKey()), _btnRemove);
            var note = Line(lic, "lblRemoveNote");
            note.ForeColor = Brand.Muted;
            note.Text = "Remove takes the key off this computer only; the seat stays allocated on the licence server until your administrator releases it.";

            // These run before the window has a handle, so they use only local reads; the
            // network-bound work starts later in OnShown.
            FillStatus();
            FillTroubleshoot();
            FillLicence();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e); // Shown is raised once, so this starts each worker once
            // Both need the window handle, because their answers come back through BeginInvoke.
            LicenseService.StartBackgroundChecks(this, snap => ShowLicence(snap));
            // As a background thread, it does not keep the process alive after the window closes
            // during a slow network timeout.
            var t = new Thread(CheckForUpdate) { IsBackground = true, Name = "MuteX update check" };
            t.Start();
        }

        /// <summary>Runs on a worker thread: fetching the manifest can take as long as a network timeout.</summary>
        void CheckForUpdate()
        {
            string available, current, text;
            try
            {
                // For example, available "2.1" with an empty current gives "Version 2.1 is
                // available."; with current "2.0", it gives "Version 2.1 is available (this is
                // 2.0)."
                text = Updater.IsUpdateAvailable(out available, out current)
                    ? "Version " + available + " is available" + (current.Length > 0 ? " (this is " + current + ")." : ".")
                    // IsUpdateAvailable answers false for an unreachable channel too, so say both.
                    : "No update found, or the update channel could not be reached" +
                      (current.Length > 0 ? " (this is version " + current + ")." : ".");
            }
            catch (Exception ex) { text = "The update check failed: " + ex.Message; }
            try
            {
                // BeginInvoke needs a created handle, and the catch covers a window that closes
                // between this test and the call.
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke((Action)(() => { _updateText = text; _lblUpdate.Text = text; }));
            }
            catch (InvalidOperationException) { } // closed meanwhile
        }

        // ---- pages -----------------------------------------------------------

        void FillStatus()
        {
            string path;
            _lblDriver.Text = Status.ApoComInstalled(out path)
                ? "Installed (" + path + ")."
                : "Not installed. Nothing is suppressed until it is installed (see Troubleshoot).";
            _lblDriver.ForeColor = path.Length > 0 ? Brand.Ink : Brand.Bad;

            var lines = new List<string>();
            // Each microphone becomes one bullet line, in the order DeviceRecord.ReadAll returns
            // them.
            foreach (DeviceRecord d in DeviceRecord.ReadAll())
                lines.Add("• " + d.FriendlyName + " — " + Describe(d));
            _lblMics.Text = lines.Count > 0 ? string.Join(Environment.NewLine, lines) : "Windows reports no microphones.";

            StatusLicence(LicenseService.Evaluate().Decision);
            _lblSeat.Text = string.IsNullOrEmpty(_seat) ? "none" : _seat;
            _lblUpdate.Text = _updateText;
        }

        /// <summary>
        /// For example, an active, fully registered device at 44100 Hz with RateOk false reads
        /// "connected, set up for noise cancellation, 44100 Hz (48000 Hz expected)."; a rate of 0
        /// adds no rate text.
        /// </summary>
        static string Describe(DeviceRecord d)
        {
            string s = d.IsActive ? "connected" : "not connected";
            s += d.FullyRegistered ? ", set up for noise cancellation"
               : d.AnyRegistered ? ", only partly set up (some effect slots)"
               : ", not set up for noise cancellation";
            // Windows switches effects off by itself after an audio error, and it stays so.
            if (d.DisableSysFx) s += ", audio effects switched off in Windows";
            if (d.SampleRate > 0) s += ", " + d.SampleRate + " Hz" + (d.RateOk ? "" : " (48000 Hz expected)");
            return s + ".";
        }

        void FillTroubleshoot()
        {
            // Here the checks run on the UI thread, both from the constructor and from Refresh, so
            // the window waits until they finish.
            List<CheckResult> results = Troubleshoot.RunAll(_bundle, DeviceRecord.ReadAll());
            _pnlFindings.SuspendLayout();
            // Dispose the old rows, not only remove them, so repeated refreshes do not leak handles.
            while (_pnlFindings.Controls.Count > 0) _pnlFindings.Controls[0].Dispose();
            // Only Fail and Warn are counted; every other level appears in the total alone.
            int fails = 0, warns = 0;
            for (int i = 0; i < results.Count; i++)
            {
                CheckResult c = results[i];
                if (c.Level == CheckLevel.Fail) fails++;
                if (c.Level == CheckLevel.Warn) warns++;
                // The index in each row's control names keeps the names unique across the
                // findings.
                var row = new FlowLayoutPanel { Name = "finding" + i, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0, 0, 0, 14) };
                row.Controls.Add(new Label
                {
                    Name = "lblFinding" + i,
                    Text = "[" + c.Level.ToString().ToUpperInvariant() + "]  " + c.Title,
                    Font = new Font("Segoe UI Semibold", 9.5f),
                    ForeColor = LevelColour(c.Level),
                    AutoSize = true,
                    Margin = new Padding(0, 0, 0, 2),
                });
                if (c.Detail.Length > 0)
                    row.Controls.Add(new Label { Name = "lblFindingDetail" + i, Text = c.Detail, ForeColor = Brand.Muted, AutoSize = true, Margin = new Padding(0, 0, 0, 2) });
                if (!string.IsNullOrEmpty(c.FixLabel) && c.Fix != null)
                {
                    // The lambda captures this row's button and action, so RunFix can relabel the
                    // button that was clicked.
                    Action fix = c.Fix;
                    Button b = Btn("btnFix" + i, c.FixLabel, null);
                    b.Click += (s, e) => RunFix(b, fix);
                    row.Controls.Add(b);
                }
                _pnlFindings.Controls.Add(row);
            }
            // For example, 5 results with 1 Fail and 2 Warn give "5 finding(s): 1 failed, 2
            // warning(s)."
            _lblSummary.Text = results.Count + " finding(s): " + fails + " failed, " + warns + " warning(s).";
            _pnlFindings.ResumeLayout();
            // The new labels have no width limit yet, and SizeChanged fires only on a resize, so
            // the width is applied here explicitly.
            FitLabels(_pnlFindings);
        }

        /// <summary>
        /// Any level other than these three, such as Info, is drawn in the normal ink colour.
        /// </summary>
        static Color LevelColour(CheckLevel l)
        {
            switch (l)
            {
                case CheckLevel.Ok:   return Good;
                case CheckLevel.Warn: return Brand.Orange;
                case CheckLevel.Fail: return Brand.Bad;
                default:              return Brand.Ink;
            }
        }

        /// <summary>A fix runs a script and waits for it, so it runs off the UI thread; the checks then run again.</summary>
        void RunFix(Button b, Action fix)
        {
            // One fix at a time: every fix button waits until the checks have run again.
            foreach (Control row in _pnlFindings.Controls)
                foreach (Control c in row.Controls) if (c is Button) c.Enabled = false;
            // Nothing re-enables the buttons or restores this text, because FillTroubleshoot
            // disposes and rebuilds every row afterwards.
            b.Text = "Working…";
            Cursor = Cursors.WaitCursor;
            var t = new Thread(() =>
            {
                string err = null;
                // A failing fix is caught here, so the page is still refilled and the buttons come
                // back.
                try { fix(); } catch (Exception ex) { err = ex.Message; }
                try
                {
                    // If the window is closed while the fix runs, BeginInvoke throws, and the
                    // catch below ends the thread quietly.
                    BeginInvoke((Action)(() =>
                    {
                        Cursor = Cursors.Default;
                        // Both pages are refilled, because a fix can change the driver and
                        // microphone state shown on Status.
                        FillTroubleshoot();
                        FillStatus();
                        // This is set after FillTroubleshoot because that call rewrites the
                        // summary line.
                        if (err != null) _lblSummary.Text = "The fix failed: " + err;
                    }));
                }
                catch (InvalidOperationException) { }
            }) { IsBackground = true, Name = "MuteX fix" };
            t.Start();
        }

        /// <summary>Evaluate is read from disk and the clock only, so this never waits on the server.</summary>
        void FillLicence() { ShowLicence(LicenseService.Evaluate()); }

        /// <summary>Shows a snapshot on the Licence page and the licence lines of the Status page.</summary>
        void ShowLicence(LicenseSnapshot snap)
        {
            // A background licence answer can arrive after the window is closed, and that answer
            // is dropped here.
            if (snap == null || IsDisposed) return;
            LicenseDecision dec = snap.Decision;
            LicenseRecord rec = snap.Record;
            _lblHeadline.Text = dec.Headline;
            _lblHeadline.ForeColor = dec.SuppressionAllowed ? Good : Brand.Bad;
            _lblDetail.Text = dec.Detail;
            // The text is always set, but only ShowWarning decides whether the line appears.
            _lblWarning.Text = Warning(dec);
            _lblWarning.Visible = dec.ShowWarning;
            _lblCompany.Text = "Company: " + (rec.CompanyName.Length > 0 ? rec.CompanyName : "(not stated)");
            _lblExpiry.Text = "Expires: " + (rec.ExpiryDate.Length > 0 ? rec.ExpiryDate : "(not stated)");
            _lblKey.Text = "Licence key: " + LicenseService.Mask(rec.LicenseKey);
            _lblServer.Text = "The licence server could not be reached; this is the last known answer.";
            // The label's text is fixed, and only the snapshot's reachability decides whether it
            // is shown.
            _lblServer.Visible = !snap.ServerReachable;
            _lblGateError.Text = "The licence could not be applied to the driver: " + snap.GateError;
            // The gate error line is hidden whenever the snapshot's error text is empty.
            _lblGateError.Visible = snap.GateError.Length > 0;
            _btnRemove.Enabled = rec.IsActivated;
            StatusLicence(dec);
        }

        /// <summary>The licence lines of the Status page.</summary>
        void StatusLicence(LicenseDecision dec)
        {
            _lblStatusLicence.Text = dec.Headline;
            _lblStatusLicence.ForeColor = dec.SuppressionAllowed ? Good : Brand.Bad;
            _lblStatusDetail.Text = dec.Detail;
            _lblStatusWarning.Text = Warning(dec);
            _lblStatusWarning.Visible = dec.ShowWarning;
        }

        static string Warning(LicenseDecision d)
        {
            // For example, with GraceDaysLeft 3 this reads "Only 3 day(s) left before noise
            // suppression stops."
            return "Only " + d.GraceDaysLeft + " day(s) left before noise suppression stops. Connect this computer to the network so the licence can be confirmed.";
        }

        void EnterKey()
        {
            // The dialog is modal with this form as owner, and the page is re-evaluated however it
            // was closed.
            using (var dlg = new ActivationForm(false))
                dlg.ShowDialog(this);
            FillLicence();
        }

        void RemoveKey()
        {
            // No confirmation is asked; the key is removed and the page immediately shows the new
            // evaluation.
            LicenseService.Deactivate();
            FillLicence();
        }

        // ---- layout helpers --------------------------------------------------

        TabPage Page(string title, string panelName)
        {
            // The tab's Name is prefixed, so "Licence" becomes "tabLicence".
            var tp = new TabPage(title) { Name = "tab" + title, BackColor = Brand.CardBg, Padding = new Padding(12) };
            FlowLayoutPanel p = Flow(panelName);
            tp.Controls.Add(p);
            _tabs.TabPages.Add(tp);
            return tp;
        }

        FlowLayoutPanel Flow(string name)
        {
            // WrapContents false keeps a single column, and AutoScroll adds a scroll bar once the
            // content is taller than the tab.
            var p = new FlowLayoutPanel { Name = name, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            // Labels wrap at the panel's width, so text follows the window as it is resized.
            p.SizeChanged += (s, e) => FitLabels(p);
            return p;
        }

        static void FitLabels(Control parent)
        {
            // The 30 pixels leave room for the scroll bar and padding; a client width of 500 gives
            // 470, and any width under 230 is held at 200.
            int w = Math.Max(200, parent.ClientSize.Width - 30);
            foreach (Control c in parent.Controls)
            {
                // A maximum height of 0 means no height limit, so an AutoSize label grows downward
                // and wraps at the given width; labels one level down, inside the finding rows,
                // are included.
                if (c is Label) c.MaximumSize = new Size(w, 0);
                else if (c is FlowLayoutPanel) foreach (Control k in c.Controls) if (k is Label) k.MaximumSize = new Size(w, 0);
            }
        }

        /// <summary>
        /// This relies on Page having added the flow panel as the tab's first control.
        /// </summary>
        static FlowLayoutPanel Panel(TabPage tp) { return (FlowLayoutPanel)tp.Controls[0]; }

        static void Heading(TabPage tp, string text)
        {
            Panel(tp).Controls.Add(new Label { Text = text, AutoSize = true, ForeColor = Brand.Orange, Font = new Font("Segoe UI Semibold", 10.5f), Margin = new Padding(0, 10, 0, 2) });
        }

        static Label Line(TabPage tp, string name)
        {
            var l = new Label { Name = name, AutoSize = true, Margin = new Padding(0, 2, 0, 4) };
            Panel(tp).Controls.Add(l);
            return l;
        }

        static void Buttons(TabPage tp, params Button[] buttons)
        {
            // The buttons sit side by side in their own row, which takes one line in the page's
            // top-down panel.
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 14, 0, 4) };
            row.Controls.AddRange(buttons);
            Panel(tp).Controls.Add(row);
        }

        static Button Btn(string name, string text, EventHandler click)
        {
            var b = new Button { Name = name, Text = text, AutoSize = true, MinimumSize = new Size(100, 32), Margin = new Padding(0, 4, 10, 0) };
            // A null handler is allowed so that a caller, such as a fix button, can attach its own
            // Click handler afterwards.
            if (click != null) b.Click += click;
            return b;
        }
    }
}
