using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MuteXSetup
{
    // A six-page setup wizard. Back/Next/Cancel sit at the bottom, and the installation
    // itself runs on a background thread so the window stays responsive.
    internal sealed class SetupForm : Form
    {
        private readonly Panel _header = new Panel();
        private readonly Panel _body = new Panel();
        private readonly Panel _footer = new Panel();

        private readonly Label _title = new Label();
        private readonly Label _subtitle = new Label();
        private readonly Button _back = new Button();
        private readonly Button _next = new Button();
        private readonly Button _cancel = new Button();

        // Options page

        private readonly CheckBox _optWatcher = new CheckBox();
        private readonly CheckBox _optTray = new CheckBox();

        // Progress page. _step holds the phase name and _bar moves to match the engine's
        // Progress percentage; both are read and written on the UI thread via BeginInvoke,
        // so they need no locking.
        private readonly StringBuilder _log = new StringBuilder();
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly Label _step = new Label();
        private System.Windows.Forms.Timer _dots;
        private int _dotPhase;
        private string _stepText = "Getting ready";
        private readonly Label _pct = new Label();

        // Licence page

        private readonly CheckBox _acceptLicence = new CheckBox();
        private bool _acceptWired;

        private int _page;                                    // current panel index
        private bool _installed;                              // install finished successfully
        private bool _failed;                                 // install did not succeed
        private bool _noMicrophone;                           // no microphone was present during the install
        private bool _installStarted;                         // so a redraw does not restart the install
        private int _health = -1;                             // health check result, -1 until known

        // Panels: 0 Welcome, 1 Licences, 2 Third-party notices, 3 Options,
        //         4 Installing, 5 Finished.
        private const int P_WELCOME = 0, P_LICENCE = 1, P_NOTICES = 2, P_OPTIONS = 3,
                          P_PROGRESS = 4, P_DONE = 5;


        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        // ---- layout ----------------------------------------------------------
        // Every pixel measurement is authored at 96 DPI (100% scaling). _s is the ratio of
        // the live scale to 96 DPI, read before the controls are built. Sc() converts a
        // literal once; Place() converts an already-built control.

        // Set by the layout self-check to render at a chosen scale. Zero means
        // "use the real scale".
        internal static float ForcedScale = 0f;
        private float _s = 1f;

        private int Sc(int v)
        {
            // Example at 125%: Sc(96) = 120. A midpoint rounds to the even neighbour, so Sc(18) =
            // 22.5 gives 22, not 23.
            return (int)Math.Round(v * _s);
        }

        private T Place<T>(T c) where T : Control
        {
            Rectangle r = c.Bounds;
            // Scales position as well as size, so the bounds must hold 96-DPI literals and each
            // control must pass through here exactly once. A second pass would scale it twice.
            c.Bounds = new Rectangle(Sc(r.X), Sc(r.Y), Sc(r.Width), Sc(r.Height));
            return c;
        }

        private static Icon WindowIcon()
        {
            try
            {
                // The icon built into the executable. A missing icon is harmless, so
                // a failure here must never stop the window appearing.
                return Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            }
            catch { return null; }
        }

        // ---- colours ---------------------------------------------------------

        private static readonly Color Charcoal = Color.FromArgb(42, 46, 53);
        private static readonly Color Orange = Color.FromArgb(248, 88, 24);
        private static readonly Color Ink    = Color.FromArgb(32, 36, 42);
        private static readonly Color Grey   = Color.FromArgb(107, 99, 94);

        // ---- construction ----------------------------------------------------

        internal SetupForm()
        {
            try
            {
                Icon icon = WindowIcon();
                if (icon != null) Icon = icon;
            }
            catch { /* a missing icon is cosmetic only */ }

            // Must be set before any control is constructed, because Sc() and Place()
            // both read it every time this constructor builds layout.
            try { _s = ForcedScale > 0 ? ForcedScale : (Dpi() / 96f); } catch { _s = 1f; }
            // A scale under 100% is raised to 100%, so the layout never shrinks below its authored
            // size.
            if (_s < 1f) _s = 1f;

            Text = "MuteX Noise Suppression Setup";
            ClientSize = new Size(Sc(620), Sc(468));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);

            _header.Dock = DockStyle.Top;
            _header.Height = Sc(72);
            _header.BackColor = Charcoal;

            _title.AutoSize = false;
            _title.Bounds = new Rectangle(Sc(24), Sc(12), Sc(560), Sc(30));
            _title.ForeColor = Color.White;
            _title.Font = new Font("Segoe UI", 14f, FontStyle.Bold);
            _subtitle.AutoSize = false;
            _subtitle.Bounds = new Rectangle(Sc(26), Sc(44), Sc(560), Sc(20));
            _subtitle.ForeColor = Color.FromArgb(247, 194, 168);

            _header.Controls.Add(_title);
            _header.Controls.Add(_subtitle);

            // The brand mark at the right of the header bar, embedded in the executable.
            // If the embedded image is missing the header is simply left without one.
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly()
                                          .GetManifestResourceStream("LOGO.png"))
                {
                    if (s != null)
                    {
                        var logo = new PictureBox
                        {
                            Image = Image.FromStream(s),
                            SizeMode = PictureBoxSizeMode.Zoom,
                            BackColor = Color.Transparent
                        };
                        // Scaled to fit the header, keeping its own proportions.
                        int h = Sc(30);
                        // Falls back to square when the image reports no height. Example: a 120x40
                        // image at h=30 gives ar=3 and w=90.
                        double ar = logo.Image != null && logo.Image.Height > 0
                            ? (double)logo.Image.Width / logo.Image.Height : 1.0;
                        int w = (int)Math.Round(h * ar);
                        logo.Bounds = new Rectangle(_header.Width - w - Sc(24),
                                                    (Sc(72) - h) / 2, w, h);
                        // Anchored right so the logo keeps its margin when the header changes
                        // width.
                        logo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                        _header.Controls.Add(logo);
                    }
                }
            }
            catch { /* a missing logo is cosmetic only */ }

            _body.Dock = DockStyle.Fill;
            _body.Padding = new Padding(Sc(24), Sc(18), Sc(24), Sc(8));
            _body.AutoScroll = true;

            _footer.Dock = DockStyle.Bottom;
            _footer.Height = Sc(56);
            _footer.BackColor = Color.FromArgb(250, 246, 243);

            // Buttons are sized from the scaled constants directly and positioned by
            // LayoutFooterButtons() whenever the footer changes size.
            foreach (Button b in new[] { _back, _next, _cancel })
            {
                b.Size = new Size(Sc(96), Sc(30));
                b.FlatStyle = FlatStyle.System;
                _footer.Controls.Add(b);
            }
            // Any later size change of the footer repositions the buttons.
            _footer.Resize += delegate { LayoutFooterButtons(); };
            _back.Text = "Back";
            _next.Text = "Next";
            _cancel.Text = "Cancel";
            _back.Click += delegate { if (_page > 0) { _page--; Render(); } };
            _next.Click += delegate { OnNext(); };
            _cancel.Click += delegate { OnCancel(); };

            // Docked controls are laid out from the last added to the first. The header is added
            // last so it takes the top, the footer then takes the bottom, and the body, added
            // first with Fill, gets only what is left. Changing this order makes the body run
            // under one of the bars.
            Controls.Add(_body);
            Controls.Add(_footer);
            Controls.Add(_header);

            // Called once directly so the buttons have positions even if no Resize arrives.
            LayoutFooterButtons();

            Render();
        }

        // Mono's WinForms has no DeviceDpi, and a method naming it cannot run there at all.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int Dpi() { return DeviceDpi; }

        // Right-aligns the three buttons in the footer and centres them vertically.
        private void LayoutFooterButtons()
        {
            int btnW = Sc(96);
            int gap = Sc(8);                          // gap between adjacent buttons
            const int right = 24;                     // designed right margin, unscaled
            int fw = _footer.ClientSize.Width - Sc(right);   // scaled footer width

            // Below this width the buttons are left where they are, not laid out to overlap.
            if (fw < btnW * 3) return;                // too narrow to show 3 buttons

            int row = (_footer.ClientSize.Height - Sc(30)) / 2;   // 30px buttons

            // Example at 100% with a 620px footer: fw=596, so Cancel is at 500, Next at 396 and
            // Back at 292, with row = (56-30)/2 = 13.
            _cancel.Location = new Point(fw - btnW, row);
            _next.Location   = new Point(fw - btnW * 2 - gap, row);
            _back.Location   = new Point(fw - btnW * 3 - gap * 2, row);
        }

        private void OnCancel()
        {
            // Once installed, Cancel closes without asking.
            if (_installed) { Close(); return; }
            var ask = MessageBox.Show(this, "Setup is not finished. Close it now?",
                "MuteX Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ask == DialogResult.Yes) Close();
        }

        // ---- page construction -----------------------------------------------

        // A word-wrapping paragraph. Its height is the larger of the caller's height and
        // the measured height of the wrapped text, and it is placed no higher than the
        // bottom of the previous block so nothing overlaps.
        private Label Body(string text, int y, bool bold = false, Color? colour = null, int height = 0)
        {
            Font f = new Font("Segoe UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular);
            int w = Sc(552);
            int h = Sc(height > 0 ? height : 20);
            try
            {
                Size need = TextRenderer.MeasureText(text, f, new Size(w, int.MaxValue),
                                TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                // The measured height plus a small slack wins over the caller's height, so a
                // longer translation or a larger scale grows the box instead of clipping the text.
                h = Math.Max(h, need.Height + Sc(4));
            }
            catch { /* keep the caller's height if measurement is somehow unavailable */ }

            // A block is never placed above the bottom of the previous one. For example, at 100% a
            // block asked for at y=38 after a 20px line at y=8 starts at 38, but if that line
            // wrapped to 48px (bottom 56) it starts at 56 instead.
            int top = Math.Max(Sc(y), _flowBottom);
            var p = new Label
            {
                Text = text,
                Bounds = new Rectangle(Sc(24), top, w, h)
            };
            p.ForeColor = colour ?? Ink;
            p.Font = f;
            p.AutoSize = false;
            _body.Controls.Add(p);
            _flowBottom = top + h;
            return p;
        }

        // The bottom of the lowest block placed so far on the current page.
        private int _flowBottom;

        /// <summary>
        /// Controls placed directly rather than through Body must pass through here after Place, so
        /// the next Body block starts below their scaled bottom.
        /// </summary>
        private T Flow<T>(T c) where T : Control
        {
            // Advance past the control so the block below does not overlap it.
            int bottom = c.Bounds.Bottom;
            if (bottom > _flowBottom) _flowBottom = bottom;
            return c;
        }

        // --- layout self-check ------------------------------------------------
        //
        // Renders every page at 100%, 125% and 150%, saves a PNG of each and writes a
        // report of clipped, overlapping or overflowing content. Returns 0 when every
        // page passes, 1 on layout faults and 2 when the output directory is unusable.
        internal static int UiShot(string dir)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // Removed first so a failed run does not leave the previous report
                // behind looking current.
                string stale = Path.Combine(dir, "layout-report.txt");
                // A failed deletion returns 2 like a failed directory creation.
                if (File.Exists(stale)) File.Delete(stale);
            }
            catch
            {
                return 2;
            }

            // Listed in the same order as the panel indices, because the loop index is used as the
            // page number.
            string[] pages = { "1-welcome", "2-licence", "3-notices", "4-options",
                               "5-progress", "6-done" };
            int fail = 0;
            var report = new StringBuilder();
            report.AppendLine("MuteX setup window -- layout check");
            report.AppendLine("when: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            report.AppendLine();

            foreach (float sc in new[] { 1.0f, 1.25f, 1.5f })
            {
                // Set before the form is built, because the constructor reads it to fix the scale.
                // 1.25 gives the tag "125pct".
                string tag = ((int)Math.Round(sc * 100)).ToString() + "pct"; ForcedScale = sc;
                using (var form = new SetupForm())
                {
                    // Keeps the progress page from starting a real install.
                    form._installStarted = true;
                    form.Show();

                    for (int i = 0; i < pages.Length; i++)
                    {
                        form._page = i;
                        form.Render();
                        // Lets pending layout and paint messages run before the page is measured
                        // and captured.
                        Application.DoEvents();

                        foreach (string fault in form.LayoutFaults(pages[i], tag))
                        {
                            report.AppendLine("FAIL  " + fault);
                            fail++;
                        }

                        try
                        {
                            using (var bmp = new Bitmap(form.Width, form.Height))
                            {
                                form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                                bmp.Save(Path.Combine(dir, tag + "-" + pages[i] + ".png"),
                                         System.Drawing.Imaging.ImageFormat.Png);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed image must not mask a failed test.
                            Console.Error.WriteLine("  shot failed: " + e.Message);
                        }
                    }
                    // Each scale gets a new form, so fields from one scale's run never carry into
                    // the next.
                    form.Close();
                }
                report.AppendLine("rendered 6 pages at " + tag);
            }

            // Restored so any window built later uses the real display scale.
            ForcedScale = 0f;
            report.AppendLine();
            report.AppendLine(fail == 0
                ? "RESULT OK -- no page clips, overlaps or overflows at 100%, 125% or 150%."
                : "RESULT " + fail + " LAYOUT FAULT(S). The PNGs beside this file show them.");
            try { File.WriteAllText(Path.Combine(dir, "layout-report.txt"), report.ToString()); }
            catch { /* the exit code still carries the result */ }
            // 1 when any fault was found, 0 otherwise. An unusable directory returned 2 earlier.
            return fail != 0 ? 1 : 0;
        }

        // Finds, from the real controls: labels whose wrapped text needs more height
        // than their box, body controls that overlap each other, content that runs past
        // the visible bottom of the page, and header or footer controls outside their band.
        private System.Collections.Generic.List<string> LayoutFaults(string page, string tag)
        {
            var faults = new System.Collections.Generic.List<string>();
            var placed = new System.Collections.Generic.List<Control>();

            int contentBottom = 0;
            foreach (Control c in _body.Controls)
            {
                // Only labels get the clip check. Any other control gives null and is skipped.
                Label lb = c as Label;
                if (lb != null && !string.IsNullOrEmpty(lb.Text))
                {
                    // The height the wrapped text needs in exactly this box.
                    Size need = TextRenderer.MeasureText(
                                    lb.Text, lb.Font, new Size(lb.Width, int.MaxValue),
                                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                    int h = need.Height;
                    if (h > lb.Height)
                        faults.Add(tag + " " + page + ": text is CLIPPED -- needs " + h +
                                   "px, box is " + lb.Height + "px -- \"" + Snip(lb.Text) + "\"");
                }

                // Each control is compared with every control placed before it, so each pair is
                // reported at most once.
                foreach (Control other in placed)
                {
                    if (c.Bounds.IntersectsWith(other.Bounds))
                        faults.Add(tag + " " + page + ": OVERLAP between " +
                                   Describe(other) + " and " + Describe(c));
                }
                placed.Add(c);
            }

            // A scroll appears once content runs past the visible area. It is
            // survivable, but the designed page should fit without it.
            int visible = _body.ClientSize.Height - _body.Padding.Bottom;
            foreach (Control c in _body.Controls)
                if (c.Bounds.Bottom > contentBottom) contentBottom = c.Bounds.Bottom;
            if (contentBottom > visible)
                faults.Add(tag + " " + page + ": content OVERFLOWS by " +
                           (contentBottom - visible) + "px (the page scrolls, so this is "
                           + "survivable, but it should not need to)");

            foreach (object[] band in new object[]{
                         new object[]{ "footer", _footer }, new object[]{ "header", _header }
                     })
            {
                string where = (string)band[0];
                Control headerOrFooter = (Control)band[1];
                foreach (Control c in headerOrFooter.Controls)
                {
                    if (!c.Visible) continue;
                    // Child bounds are in the bar's client coordinates, so the bar's own client
                    // rectangle starting at 0,0 is the reference. Hidden controls are skipped
                    // above.
                    Rectangle inside = new Rectangle(Point.Empty, headerOrFooter.ClientSize);
                    if (!inside.Contains(c.Bounds))
                        faults.Add(tag + " " + page + ": " + Describe(c) + " is OFF the " +
                                   where + " -- its box is " + c.Bounds +
                                   " but the " + where + " is only " +
                                   headerOrFooter.ClientSize + ", so nothing of it is where the user would look");
                }
            }
            return faults;
        }

        private static string Snip(string s)
        {
            s = s.Replace("\r", " ").Replace("\n", " ");
            // Example: a 60-character line becomes its first 45 characters plus "...", 48 in all.
            // Text of 48 or fewer is kept whole.
            return s.Length > 48 ? s.Substring(0, 45) + "..." : s;
        }

        private static string Describe(Control c)
        {
            Label l = c as Label;
            return l != null && !string.IsNullOrEmpty(l.Text) ? "\"" + Snip(l.Text) + "\"" : c.GetType().Name;
        }

        private void Render()
        {
            _body.Controls.Clear();
            // Each page starts its flow from the top. Otherwise a page would inherit the previous
            // page's bottom and push everything down.
            _flowBottom = 0;
            // Back is only offered between the first page and the install, so the install cannot
            // be left and the done page cannot return to it.
            _back.Enabled = _page > 0 && _page < P_PROGRESS;
            // Next stays off during the install, and on the licence page until the agreement is
            // ticked.
            _next.Enabled = _page != P_PROGRESS && (_page != P_LICENCE || _acceptLicence.Checked);
            _next.Text = _page == P_OPTIONS ? "Install" : (_page == P_DONE ? "Finish" : "Next");
            _cancel.Enabled = _page != P_PROGRESS;

            switch (_page)
            {
                case P_WELCOME:  PageWelcome();  break;
                case P_LICENCE:  PageLicence();  break;
                case P_NOTICES:  PageNotices();  break;
                case P_OPTIONS:  PageOptions();  break;
                case P_PROGRESS: PageProgress(); break;
                case P_DONE:     PageDone();     break;
            }
        }

        private void PageWelcome()
        {
            string existing = Product.InstalledVersion();
            int? rel = Product.CompareToInstalled();
            // An empty installed version means a fresh install. A positive comparison is shown as
            // an update and zero as a repair. The last branch also covers a null comparison.
            if (existing.Length == 0)
            {
                _title.Text = "Welcome";
                _subtitle.Text = "MuteX Noise Suppression  •  version " + Product.Version;
                Body("This will install MuteX Noise Suppression on this computer.", 8, bold: true);
            }
            else if (rel.HasValue && rel.Value > 0)
            {
                _title.Text = "Update";
                _subtitle.Text = "MuteX Noise Suppression  •  " + existing + "  ->  " + Product.Version;
                Body("This computer has version " + existing + ". This will update it to " + Product.Version + ".", 8, bold: true);
            }
            else if (rel.HasValue && rel.Value == 0)
            {
                _title.Text = "Repair";
                _subtitle.Text = "MuteX Noise Suppression  •  version " + Product.Version + " is already installed";
                Body("Version " + Product.Version + " is already on this computer. Running setup again reinstalls it, " +
                     "which is a safe way to repair a machine where suppression has stopped working.", 8, bold: true, colour: Ink, height: 40);
            }
            else
            {
                _title.Text = "Reinstall";
                _subtitle.Text = "MuteX Noise Suppression  •  " + existing + "  ->  " + Product.Version;
                Body("This computer has version " + existing + ", which is not older than " + Product.Version + ". " +
                     "Continuing will replace it.", 8, bold: true, colour: Ink, height: 40);
            }

            Body("MuteX removes background noise — fans, keyboards, hum, air conditioning — " +
                 "from this computer's microphone, while leaving speech clear.",
                38, colour: Ink, height: 40);
            Body("Because it installs into the Windows audio system itself, it works in every application " +
                 "automatically. There is nothing to select in your softphone or browser, and no virtual " +
                 "microphone to choose.",
                84, colour: Ink, height: 54);

            Body("Setup will:", 148, bold: true);
            Body("•   Install the audio component and register it on your microphone", 172);
            Body("•   Install the MuteX control panel and status indicator", 194);
            Body("•   Optionally keep suppression working when you change headsets", 216);

            Body("Administrator rights are required. Audio will restart briefly during installation, so please end any call first.",
                 252, colour: Grey, height: 40);
        }

        private void PageLicence()
        {
            _title.Text = "Licence agreement";
            _subtitle.Text = "Please read this before installing";
            var licenceBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Bounds = new Rectangle(24, 8, 552, 236),
                Font = new Font("Consolas", 8.5f),
                BackColor = Color.White,
                Text = ReadTextResource("LICENCE.txt"),
                WordWrap = true
            };
            // Scroll to the top, so the notice opens at its beginning.
            licenceBox.Select(0, 0);
            _body.Controls.Add(Flow(Place(licenceBox)));

            _acceptLicence.Text = "I accept the terms of this licence agreement";
            // Reset on each visit so the reused checkbox is scaled from the literal, not from last
            // visit's scaled box.
            _acceptLicence.Bounds = new Rectangle(24, 254, 460, 22);
            // The checkbox survives across renders, so the handler is attached only once. A
            // handler added on every visit would run once per visit. The page check keeps a change
            // made off this page from touching Next.
            if (!_acceptWired)
            {
                _acceptWired = true;
                _acceptLicence.CheckedChanged += delegate { if (_page == P_LICENCE) _next.Enabled = _acceptLicence.Checked; };
            }
            _body.Controls.Add(Flow(Place(_acceptLicence)));

            Body("Setup cannot continue until the agreement is accepted. The full text is also installed as " +
                 "LICENCE.txt alongside the program.",
                 280, colour: Grey, height: 34);
        }

        private void PageNotices()
        {
            _title.Text = "Third-party notices";
            _subtitle.Text = "Open-source components included in this product";

            var notices = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Bounds = new Rectangle(24, 8, 552, 250),
                Font = new Font("Consolas", 8.5f),
                BackColor = Color.White
            };
            notices.Text = ReadTextResource("NOTICES.txt");
            _body.Controls.Add(Flow(Place(notices)));

            Body("These components are included under their own licences. The full text is installed as THIRD-PARTY-NOTICES.txt alongside the program.",
                 268, colour: Grey, height: 34);
        }

        private void PageOptions()
        {
            _title.Text = "Ready to install";
            _subtitle.Text = "Review the options below, then choose Install";

            Body("Install location", 8, bold: true);
            // Read-only, so the path can be selected and copied but not changed.
            var pathBox = new TextBox
            {
                Text = Product.DefaultDir, ReadOnly = true,
                Bounds = new Rectangle(24, 30, 552, 24),
                BackColor = Color.FromArgb(250, 246, 243)
            };
            _body.Controls.Add(Flow(Place(pathBox)));

            Body("Options", 70, bold: true);

            _optWatcher.Text = "Keep noise suppression working when the microphone changes (recommended)";
            // Reset to the literal on each render, for the same reason as every reused control
            // passed to Place.
            _optWatcher.Bounds = new Rectangle(24, 96, 552, 22);
            _optWatcher.Checked = true;
            _body.Controls.Add(Flow(Place(_optWatcher)));

            Body("Installs a background service that re-applies suppression when a headset is " +
                 "plugged in or swapped. Without it, a new headset will not be processed until an " +
                 "administrator re-runs setup.",
                 118, colour: Grey, height: 44);

            _optTray.Text = "Show the MuteX status indicator when I sign in";
            _optTray.Bounds = new Rectangle(24, 168, 552, 22);
            _optTray.Checked = true;
            _body.Controls.Add(Flow(Place(_optTray)));

            Body("A small icon showing whether suppression is currently working.", 190, colour: Grey);

            Body("Setup will restart the Windows audio service, which ends any call in progress.",
                 236, bold: true, colour: Color.FromArgb(160, 80, 0), height: 34);
        }

        private void PageProgress()
        {
            _title.Text = "Installing";
            _subtitle.Text = "This takes about a minute";

            // The phase name sits above a percentage bar, both driven by the
            // engine's progress callback.
            _step.AutoSize = false;
            // Reset to the 96-DPI literal on every render because this control is reused, so Place
            // never scales an already scaled box.
            _step.Bounds = new Rectangle(24, 104, 552, 26);
            _step.Font = new Font("Segoe UI", 11f);
            _step.ForeColor = Ink;
            _step.TextAlign = ContentAlignment.MiddleCenter;
            _step.Text = _stepText;
            _body.Controls.Add(Flow(Place(_step)));

            _bar.Bounds = new Rectangle(96, 140, 408, 8);
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Maximum = 100;
            _body.Controls.Add(Flow(Place(_bar)));

            _pct.AutoSize = false;
            _pct.Bounds = new Rectangle(24, 156, 552, 20);
            _pct.Font = new Font("Segoe UI", 9f);
            _pct.ForeColor = Grey;
            _pct.TextAlign = ContentAlignment.MiddleCenter;
            _pct.Text = _bar.Value + "%";
            _body.Controls.Add(Flow(Place(_pct)));

            Body("You can leave this running. Setup will say when it has finished.",
                 200, colour: Grey, height: 34);

            // Created once and restarted on each visit; PageDone stops it.
            if (_dots == null)
            {
                _dots = new System.Windows.Forms.Timer { Interval = 400 };
                _dots.Tick += delegate
                {
                    // Cycles 0 to 3 dots, one step every 400 ms.
                    _dotPhase = (_dotPhase + 1) % 4;
                    _step.Text = _stepText + new string('.', _dotPhase);
                };
            }
            _dots.Start();

            // A redraw of this page, for example from Back or the layout check, must not start a
            // second install thread.
            if (_installStarted) return;
            _installStarted = true;

            var thread = new Thread(RunInstall);
            // A background thread does not keep the process alive once the window has closed.
            thread.IsBackground = true;
            // Single-threaded apartment, which apartment-threaded COM objects created on this
            // thread expect.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private void PageDone()
        {
            if (_dots != null) _dots.Stop();

            if (_failed)
            {
                _title.Text = "Setup did not complete";
                _subtitle.Text = "Some changes may already have been applied";

                Body("Setup could not finish.", 8, bold: true, colour: Color.FromArgb(199, 46, 46));

                Body("The messages below explain what failed. Setup does not undo its own steps, so " +
                     "anything that completed before the error is still in place. Running setup again is " +
                     "safe; to remove what was applied, run Uninstall-MuteX.ps1 from " + Product.DefaultDir + ".",
                     32, colour: Ink, height: 58);

                var log = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Bounds = new Rectangle(24, 96, 552, 190),
                    Font = new Font("Consolas", 8.5f),
                    BackColor = Color.White,
                    Text = _log.ToString()
                };
                _body.Controls.Add(Flow(Place(log)));
                // Scroll to the END, which is where the failure detail is.
                log.SelectionStart = log.TextLength;
                log.ScrollToCaret();
                return;
            }

            _title.Text = "Installation complete";
            _subtitle.Text = "MuteX Noise Suppression is installed";

            // Checked before the health result, so a missing microphone is never reported through
            // a health message.
            if (_noMicrophone)
            {
                // No microphone was connected during the install. This is not an error
                // and must never read as a failure.
                Body("MuteX is installed. No microphone was connected during setup.", 8, bold: true);
                Body(_optWatcher.Checked
                        ? "Suppression will be applied automatically the moment a headset or microphone is plugged in " +
                          "— the background service that does this is installed and running."
                        : "You chose not to install the background service, so an administrator must open " +
                          "the MuteX control panel and choose Re-apply once a microphone is connected.",
                        34, colour: Ink, height: 56);
            }
            else if (_health == 0)
            {
                Body("MuteX is removing background noise from this computer's microphone.", 8, bold: true);
                Body("Every application — softphone, browser, any conferencing tool — uses the cleaned " +
                     "microphone automatically. Nothing needs to be selected.",
                     34, colour: Ink, height: 40);
            }
            else if (_health == 1 || _health == 3)
            {
                Body("MuteX is installed and registered on this computer's microphone.", 8, bold: true);
                Body("Nothing has captured audio yet, so suppression is not confirmed working — which is " +
                     "normal this soon after installing. Make a call, or open MuteX from the Start menu and " +
                     "choose Test my microphone.",
                     34, colour: Ink, height: 56);
            }
            else if (_health == 2)
            {
                Body("Installed, but the health check says suppression is NOT working.", 8, bold: true, colour: Color.FromArgb(160, 80, 0));
                Body("The detail is in the messages on the previous step. Most often the microphone has " +
                     "\"Disable all enhancements\" ticked in Sound settings, which stops any audio processing " +
                     "from loading. Open MuteX from the Start menu and use Troubleshoot.",
                     34, colour: Ink, height: 70);
            }
            else
            {
                Body("MuteX is installed.", 8, bold: true);
                Body("The health check could not be run, so this setup cannot confirm the result. Open " +
                     "MuteX from the Start menu and choose Test my microphone.",
                     34, colour: Ink, height: 42);
            }

            Body("Your administrator will give you a login for the control panel.", 124, colour: Grey);

            var openNow = new CheckBox
            {
                Text = "Open the MuteX control panel now",
                Bounds = new Rectangle(24, 164, 400, 22),
                Checked = false,
                // Looked up by name when Finish is pressed.
                Name = "openNow"
            };
            _body.Controls.Add(Flow(Place(openNow)));
        }

        // ---- navigation ------------------------------------------------------

        private void OnNext()
        {
            if (_page == P_DONE)
            {
                // Opens the control panel if the user asked for it; a failure to
                // start it does not stop the wizard closing.
                var which = _body.Controls.Find("openNow", true);
                if (which.Length > 0 && ((CheckBox)which[0]).Checked)
                {
                    try
                    {
                        var panel = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                            System.IO.Path.Combine(Product.DefaultDir, "MuteXControlPanel.exe"))
                        {
                            UseShellExecute = true
                        });
                        // Lets the started process bring its own window to the front over this
                        // wizard.
                        if (panel != null) AllowSetForegroundWindow(panel.Id);
                    }
                    catch { }
                }

                Close();
                return;
            }

            _page++;
            Render();
        }

        // ---- installation ----------------------------------------------------

        // Phase names ride the progress callback; the running log is collected and
        // shown on a failure.
        private void Say(string line, int percent = -1)
        {
            // Before the window has a handle, BeginInvoke cannot queue work. The line and
            // percentage are dropped, not thrown.
            if (!IsHandleCreated) return;
            BeginInvoke(new Action(delegate
            {
                _log.AppendLine(line);
                if (percent >= 0)
                {
                    // The bar throws above its Maximum of 100, so higher values are clamped. A
                    // negative percent means a log line only, with the bar left alone.
                    int pctNow = Math.Min(100, percent);
                    _bar.Value = pctNow;
                    _pct.Text = pctNow + "%";
                    _stepText = FriendlyStep(pctNow);
                    // Keeps the current dot phase so the animation does not jump when the phase
                    // name changes.
                    _step.Text = _stepText + new string('.', _dotPhase);
                }
            }));
        }

        // Plain language for each band of the progress percentage. Anything from 90 on
        // is verification, not installation.
        private static string FriendlyStep(int pct)
        {
            if (pct < 15) return "Unpacking MuteX";
            if (pct < 35) return "Copying files";
            if (pct < 55) return "Installing the audio component";
            if (pct < 75) return "Setting up your microphone";
            if (pct < 90) return "Restarting Windows audio";
            return "Checking everything works";
        }

        private void RunInstall()
        {
            InstallOutcome result = InstallEngine.Run(new InstallOptions
            {
                InstallWatcher = _optWatcher.Checked,
                StartTrayWithWindows = _optTray.Checked,
                NoRestart = false
            }, delegate(string line, int pct) { Say(line, pct); });

            // These are set before the switch to the last page is queued, and PageDone reads them
            // there.
            _installed = result.Succeeded;
            _failed = !result.Succeeded;
            _noMicrophone = result.NoMicrophone;
            _health = result.Health;

            // Without a handle the result stays in the fields, and the page is not changed.
            if (IsHandleCreated)
                BeginInvoke(new Action(delegate { _page = P_DONE; Render(); }));
        }

        // The product files are embedded as a zip. It is copied to a temporary file,
        // unpacked into the install directory and the temporary file is removed.
        internal static void ExtractPayload(string dir)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PAYLOAD.zip"))
            {
                // A missing resource stops extraction before any file is written.
                if (s == null) throw new Exception("This setup file is damaged: the product files are missing.");

                string tempZip = Path.Combine(Path.GetTempPath(),
                                              "mutex_payload_" + Guid.NewGuid().ToString("N") + ".zip");
                // Copied to disk because ZipFile.OpenRead opens a path, not a stream.
                using (FileStream copy = File.Create(tempZip)) { s.CopyTo(copy); }

                try
                {
                    InUseFiles.SweepOld(dir);
                    using (var zip = System.IO.Compression.ZipFile.OpenRead(tempZip))
                    {
                        foreach (var entry in zip.Entries)
                        {
                            string target = Path.Combine(dir, entry.FullName);
                            // An entry with an empty Name is a directory entry.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                Directory.CreateDirectory(target);
                            }
                            else
                            {
                                // The parent is created for every file, because a zip need not
                                // list a directory before its files, or at all.
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                InUseFiles.Extract(entry, target);
                            }
                        }
                    }
                }
                finally
                {
                    // A failed delete is ignored so it never replaces an extraction error thrown
                    // above.
                    try { File.Delete(tempZip); } catch { }
                }
            }
        }

        // Start menu entries and Start with Windows. Best effort: failure to create a
        // shortcut must never fail an otherwise successful installation.
        internal static void CreateShortcuts(string dir, bool startWithWindows)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                                             "Programs\\MuteX");
                Directory.CreateDirectory(folder);

                MakeShortcut(Path.Combine(folder, "MuteX Control Panel.lnk"),
                             Path.Combine(dir, "MuteXControlPanel.exe"), dir);
                MakeShortcut(Path.Combine(folder, "MuteX Status.lnk"),
                             Path.Combine(dir, "MuteXTray.exe"), dir);

                if (startWithWindows)
                {
                    // Machine-wide, so the status indicator starts for every user.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(
                               "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"))
                    {
                        // CreateSubKey can return null, and then the startup entry is skipped.
                        if (key != null)
                            key.SetValue("MuteXTray", "\"" + Path.Combine(dir, "MuteXTray.exe") + "\"");
                    }
                }
            }
            catch
            {
                // Shortcuts are a convenience, not part of the contract.
            }
        }

        // WScript.Shell via late binding, so there is no COM reference to add or version.
        private static void MakeShortcut(string linkPath, string target, string workDir)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            // Without WScript.Shell the shortcut is silently skipped. Other errors reach the
            // caller's catch.
            if (t == null) return;

            dynamic sh = Activator.CreateInstance(t);
            dynamic lnk = sh.CreateShortcut(linkPath);
            lnk.TargetPath = target;
            lnk.WorkingDirectory = workDir;
            lnk.Description = "MuteX Noise Suppression";
            lnk.Save();
        }

        // Registers the product with Add/Remove Programs for the whole machine.
        // Best effort: the product works without it.
        internal static void WriteUninstallEntry(string dir)
        {
            try
            {
                // The uninstall string must point at something that still exists after this
                // wizard closes, so the executable is copied in first.
                string exe = Path.Combine(dir, "MuteX-Setup.exe");
                // Overwrites any earlier copy. If the copy fails the entry is still written.
                try { File.Copy(Assembly.GetExecutingAssembly().Location, exe, true); }
                catch { }

                using (var key = Registry.LocalMachine.CreateSubKey(
                           "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MuteX"))
                {
                    if (key == null) return;
                    key.SetValue("DisplayName", "MuteX Noise Suppression");
                    key.SetValue("DisplayVersion", Product.Version);
                    key.SetValue("Publisher", "Cyvotra Communications Limited");
                    key.SetValue("InstallLocation", dir);
                    key.SetValue("UninstallString", "\"" + exe + "\" /uninstall");
                    key.SetValue("DisplayIcon", Path.Combine(dir, "MuteXControlPanel.exe"));
                    // Hides Modify and Repair in Add/Remove Programs.
                    key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    key.SetValue("NoRepair", 1, RegistryValueKind.DWord);

                    long size = 0;
                    try
                    {
                        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                            size += new FileInfo(f).Length;
                    }
                    catch { }
                    // EstimatedSize is in kilobytes as a DWORD. Example: 5,242,880 bytes gives
                    // 5120.
                    key.SetValue("EstimatedSize", (int)(size / 1024), RegistryValueKind.DWord);
                }
            }
            catch
            {
                // Failing to register with Add/Remove Programs does not affect the product.
            }
        }

        // ---- resources -------------------------------------------------------

        // The licence and notices are plain text files embedded in the executable.
        private static string ReadTextResource(string name)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    // A missing resource shows the same placeholder as a read failure.
                    if (s == null) return "(notices unavailable)";

                    // A multi-line TextBox does not honour a lone LF, so every line
                    // ending is normalised to CRLF before the text is shown.
                    using (var r = new StreamReader(s, System.Text.Encoding.UTF8))
                        return r.ReadToEnd()
                            .Replace("\r\n", "\n")      // CRLF -> LF first (no doubled \r)
                            .Replace("\r", "\n")        // any stray CR -> LF
                            .Replace("\n", Environment.NewLine);
                }
            }
            catch
            {
                return "(notices unavailable)";
            }
        }
    }
}
