using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MuteXControlPanel
{
    /// <summary>The control panel's main window: Status, Troubleshoot and Licence, built in code.</summary>
    internal sealed class ShellWindow : Window
    {
        private static readonly string[] Titles = { "Status", "Troubleshoot", "Licence" };

        // The controls each page must hold, by Name. --verify-ui looks for each in its page's
        // logical tree, so one that is built but never put on the page is caught.
        private static readonly string[][] Required =
        {
            new[] { "StatusDriver", "StatusMics", "StatusLicence", "StatusLicenceDetail", "StatusLicenceWarning", "StatusUpdate" },
            new[] { "TroubleshootSummary", "TroubleshootRefresh", "TroubleshootList" },
            new[] { "LicenceHeadline", "LicenceDetail", "LicenceWarning", "LicenceServerNote", "LicenceCompany",
                    "LicenceExpiry", "LicenceKey", "LicenceEnterKey", "LicenceRemove" },
        };

        // What the selftest takes off each page; the check must then miss it.
        private static readonly string[] Planted = { "StatusDriver", "TroubleshootRefresh", "LicenceEnterKey" };

        // Indexed by CheckLevel: Ok, Info, Warn, Fail.
        private static readonly string[] LevelBrush = { "Good", "Muted", "Warn", "Bad" };
        private static readonly string[] LevelWord = { "OK", "NOTE", "WARNING", "PROBLEM" };

        // Open shell windows, for Theme.SetTheme: the verification switches have no Application to list them.
        private static readonly List<ShellWindow> Open = new List<ShellWindow>();

        private readonly SeatBundle _bundle;
        private readonly bool _live;
        private readonly ControlTemplate _flat = FlatTemplate();
        private readonly FrameworkElement[] _pages = new FrameworkElement[3];
        private readonly Button[] _nav = new Button[3];
        private readonly Border _host = new Border();
        private bool _busy;
        private System.Windows.Forms.Control _licenceOwner;

        private TextBlock _statusDriver;
        private TextBlock _statusLicence;
        private TextBlock _statusLicenceDetail;
        private TextBlock _statusLicenceWarning;
        private TextBlock _statusUpdate;
        private TextBlock _checkSummary;
        private TextBlock _licHeadline;
        private TextBlock _licDetail;
        private TextBlock _licWarning;
        private TextBlock _licNote;
        private TextBlock _licCompany;
        private TextBlock _licExpiry;
        private TextBlock _licKey;
        private StackPanel _statusMics;
        private StackPanel _checkList;
        private Button _checkRefresh;
        private Button _licRemove;

        /// <summary>Builds the window; the checks, update check and licence re-check start once it is loaded.</summary>
        public ShellWindow(SeatBundle bundle) : this(bundle, true) { }

        // live = false is the same window for the verification switches: nothing starts in the
        // background, so checking a build never touches the network or the licence gate.
        ShellWindow(SeatBundle bundle, bool live)
        {
            _bundle = bundle ?? new SeatBundle();
            _live = live;
            Title = "MuteX Control Panel";
            Width = 880;
            Height = 620;
            MinWidth = 640;
            MinHeight = 440;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            SetResourceReference(BackgroundProperty, "Page");
            SetResourceReference(ForegroundProperty, "Ink");
            ApplyTheme();

            _pages[0] = BuildStatus();
            _pages[1] = BuildTroubleshoot();
            _pages[2] = BuildLicence();
            var left = new StackPanel { Margin = new Thickness(12, 16, 0, 16) };
            for (int i = 0; i < Titles.Length; i++)
            {
                int index = i;
                _nav[i] = MakeButton("Nav" + Titles[i], Titles[i], false, delegate { Select(index); });
                _nav[i].Width = 160;
                _nav[i].Padding = new Thickness(14, 9, 14, 9);
                _nav[i].Margin = new Thickness(0, 0, 0, 4);
                _nav[i].BorderThickness = new Thickness(0);
                _nav[i].HorizontalContentAlignment = HorizontalAlignment.Left;
                left.Children.Add(_nav[i]);
            }
            // Page titles down the left; the last child, the selected page, fills the rest.
            var root = new DockPanel();
            root.SetResourceReference(Panel.BackgroundProperty, "Page");
            DockPanel.SetDock(left, Dock.Left);
            root.Children.Add(left);
            root.Children.Add(_host);
            Content = root;

            _statusUpdate.Text = _live ? "Checking for updates..." : "Not checked in this run.";
            _checkSummary.Text = _live ? "Running the checks..." : "The checks have not run.";
            ShowSnapshot(LicenseService.Evaluate());
            Select(0);

            lock (Open) Open.Add(this);
            SourceInitialized += delegate { ApplyTitleBar(); };
            Loaded += delegate { if (_live && _licenceOwner == null) Start(); };
            Closed += delegate
            {
                lock (Open) Open.Remove(this);
                // Disposing the owner stops the licence re-check delivering to this window; the
                // loop itself ends with the process.
                if (_licenceOwner != null) _licenceOwner.Dispose();
            };
        }

        void Start()
        {
            // StartBackgroundChecks marshals through a WinForms control: this hidden one is made
            // on the UI thread with its handle forced now, so its BeginInvoke lands back here.
            _licenceOwner = new System.Windows.Forms.Control();
            _licenceOwner.CreateControl();
            GC.KeepAlive(_licenceOwner.Handle);
            LicenseService.StartBackgroundChecks(_licenceOwner, ShowSnapshot);
            RunChecks(null);

            // Off the UI thread: the update channel can take many seconds to answer or time out.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string available, current;
                bool newer = Updater.IsUpdateAvailable(out available, out current);
                string have = string.IsNullOrEmpty(current) ? "unknown" : current;
                // False also means the check failed; an empty version tells the two apart.
                string text = newer ? "MuteX " + available + " is available. This computer has " + have + "."
                    : string.IsNullOrEmpty(available) ? "The update channel could not be reached just now. Installed: " + have + "."
                    : "Up to date (version " + have + ").";
                Dispatcher.BeginInvoke(new Action(delegate { _statusUpdate.Text = text; Paint(_statusUpdate, newer ? "Warn" : "Ink"); }));
            });
        }

        /// <summary>Re-colours every open shell window. Called from <see cref="Theme.SetTheme"/>.</summary>
        internal static void ApplyThemeToOpenWindows()
        {
            ShellWindow[] open;
            lock (Open) open = Open.ToArray();
            foreach (ShellWindow w in open) w.Dispatcher.Invoke(new Action(w.ApplyTheme));
        }

        /// <summary>Puts the current theme's brushes in this window and sets its title bar to match.</summary>
        internal void ApplyTheme()
        {
            // Every control takes its colours by resource key, so replacing the brushes re-colours
            // the window; a page not on screen picks them up when shown. Size, style and resize
            // mode are left alone.
            Resources["Page"] = Brush(Theme.Page);
            Resources["Card"] = Brush(Brand.CardBg);
            Resources["Line"] = Brush(Theme.Line);
            Resources["Ink"] = Brush(Brand.Ink);
            Resources["Muted"] = Brush(Brand.Muted);
            Resources["Bad"] = Brush(Brand.Bad);
            Resources["Good"] = Brush(Theme.Good);
            Resources["Warn"] = Resources["Accent"] = Brush(Brand.Orange);
            Resources["OnAccent"] = Brushes.White;
            ApplyTitleBar();
        }

        static SolidColorBrush Brush(System.Drawing.Color c)
        {
            var b = new SolidColorBrush(Color.FromArgb(c.A, c.R, c.G, c.B));
            b.Freeze();
            return b;
        }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // Windows draws the title bar, not WPF. DWMWA_USE_IMMERSIVE_DARK_MODE is 20 (19 before
        // Windows 10 20H1); a system that knows neither keeps a light bar, which is harmless.
        void ApplyTitleBar()
        {
            try
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                int on = Theme.Dark ? 1 : 0;
                if (h != IntPtr.Zero && DwmSetWindowAttribute(h, 20, ref on, 4) != 0)
                    DwmSetWindowAttribute(h, 19, ref on, 4);
            }
            catch { }
        }

        // A flat button: the stock template has fixed light colours that ignore the theme.
        static ControlTemplate FlatTemplate()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(HorizontalAlignmentProperty, new TemplateBindingExtension(HorizontalContentAlignmentProperty));
            border.AppendChild(content);
            var t = new ControlTemplate(typeof(Button)) { VisualTree = border };
            t.Triggers.Add(new Trigger { Property = IsMouseOverProperty, Value = true, Setters = { new Setter(OpacityProperty, 0.85) } });
            t.Triggers.Add(new Trigger { Property = IsEnabledProperty, Value = false, Setters = { new Setter(OpacityProperty, 0.45) } });
            return t;
        }

        Button MakeButton(string name, string label, bool primary, RoutedEventHandler click)
        {
            var b = new Button
            {
                Content = label, Template = _flat, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 10, 8, 0),
                BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left,
                FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal,
            };
            if (name != null) b.Name = name;
            b.SetResourceReference(BackgroundProperty, primary ? "Accent" : "Card");
            b.SetResourceReference(BorderBrushProperty, primary ? "Accent" : "Line");
            b.SetResourceReference(ForegroundProperty, primary ? "OnAccent" : "Ink");
            b.Click += click;
            return b;
        }

        static TextBlock T(string name, string brush = "Ink", double size = 13, bool bold = false, string text = "")
        {
            var t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            if (name != null) t.Name = name;
            if (bold) t.FontWeight = FontWeights.SemiBold;
            Paint(t, brush);
            return t;
        }

        static void Paint(TextBlock t, string brush) { t.SetResourceReference(TextBlock.ForegroundProperty, brush); }

        // Sets the text, and hides the line while it has nothing to say.
        static void Say(TextBlock t, string text)
        {
            t.Text = text;
            t.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        static Border Card(string heading, params UIElement[] children)
        {
            var panel = new StackPanel();
            if (heading != null) panel.Children.Add(T(null, "Ink", 15, true, heading));
            foreach (UIElement c in children) panel.Children.Add(c);
            var card = new Border
            {
                Child = panel, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 12),
            };
            card.SetResourceReference(Border.BackgroundProperty, "Card");
            card.SetResourceReference(Border.BorderBrushProperty, "Line");
            return card;
        }

        static FrameworkElement Page(int index, params UIElement[] children)
        {
            var panel = new StackPanel { Margin = new Thickness(20, 14, 24, 16) };
            panel.Children.Add(T(null, "Ink", 22, true, Titles[index]));
            foreach (UIElement c in children) panel.Children.Add(c);
            return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        void Select(int index)
        {
            _host.Child = _pages[index];
            for (int i = 0; i < _nav.Length; i++)
            {
                _nav[i].SetResourceReference(BackgroundProperty, i == index ? "Accent" : "Page");
                _nav[i].SetResourceReference(ForegroundProperty, i == index ? "OnAccent" : "Ink");
            }
            // The registry reads are quick, so Status is current whenever it is opened.
            string path;
            if (index == 0 && !_busy) ShowMachine(Status.ApoComInstalled(out path), path, DeviceRecord.ReadAll());
        }

        // ---- Status

        FrameworkElement BuildStatus()
        {
            _statusDriver = T("StatusDriver");
            _statusMics = new StackPanel { Name = "StatusMics" };
            _statusLicence = T("StatusLicence", bold: true);
            _statusLicenceDetail = T("StatusLicenceDetail", "Muted");
            _statusLicenceWarning = T("StatusLicenceWarning", "Bad", bold: true);
            _statusUpdate = T("StatusUpdate");
            return Page(0, Card("Noise cancellation", _statusDriver), Card("Microphones", _statusMics),
                Card("Licence", _statusLicence, _statusLicenceDetail, _statusLicenceWarning), Card("Updates", _statusUpdate));
        }

        void ShowMachine(bool installed, string path, List<DeviceRecord> devices)
        {
            _statusDriver.Text = installed ? "Installed (" + path + ")."
                : "Not installed. Nothing is suppressed until it is; the Troubleshoot page can install it.";
            Paint(_statusDriver, installed ? "Good" : "Bad");
            _statusMics.Children.Clear();
            if (devices.Count == 0) _statusMics.Children.Add(T(null, "Muted", text: "Windows knows of no microphone."));
            // Connected microphones first: Windows keeps every headset it has ever seen.
            foreach (DeviceRecord d in devices.OrderBy(x => !x.IsActive))
            {
                string brush, words = MicState(d, out brush);
                _statusMics.Children.Add(T(null, d.IsActive ? "Ink" : "Muted", bold: d.IsActive, text: d.FriendlyName));
                _statusMics.Children.Add(T(null, brush, text: words));
            }
        }

        /// <summary>One microphone's state in words, and the colour to say it in.</summary>
        static string MicState(DeviceRecord d, out string brush)
        {
            brush = d.IsActive ? "Bad" : "Muted";
            string s;
            if (!d.IsActive) return "Unplugged or disabled.";
            if (d.FullyRegistered && !d.DisableSysFx) { brush = "Good"; s = "Noise cancellation is on."; }
            else if (d.AnyRegistered && d.DisableSysFx) s = "Set up, but its audio effects are switched off in Windows, so nothing is suppressed.";
            else if (d.AnyRegistered) s = "Only partly set up (slots " + SlotPolicy.Have(d.Slot5, d.Slot6, d.Slot7) + "; this PC uses " + SlotPolicy.Describe() + ").";
            else s = "Not set up for noise cancellation.";
            // A rate of 0 is unknown, not wrong.
            if (d.SampleRate > 0 && !d.RateOk) { brush = "Bad"; s += " It runs at " + d.SampleRate + " Hz; noise cancellation needs 48000 Hz."; }
            return brush == "Bad" ? s + " See Troubleshoot." : s;
        }

        // ---- Licence

        FrameworkElement BuildLicence()
        {
            _licHeadline = T("LicenceHeadline", size: 15, bold: true);
            _licDetail = T("LicenceDetail", "Muted");
            _licWarning = T("LicenceWarning", "Bad", bold: true);
            _licNote = T("LicenceServerNote", "Warn");
            _licCompany = T("LicenceCompany");
            _licExpiry = T("LicenceExpiry");
            _licKey = T("LicenceKey");
            _licRemove = MakeButton("LicenceRemove", "Remove", false, delegate { RemoveKey(); });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(MakeButton("LicenceEnterKey", "Enter a licence key", true, delegate { EnterKey(); }));
            buttons.Children.Add(_licRemove);
            return Page(2, Card(null, _licHeadline, _licDetail, _licWarning, _licNote),
                Card("This computer's licence", _licCompany, _licExpiry, _licKey, buttons));
        }

        /// <summary>Shows a licence snapshot on the Licence and Status pages.</summary>
        void ShowSnapshot(LicenseSnapshot s)
        {
            LicenseDecision d = s.Decision;
            LicenseRecord r = s.Record;
            _statusLicence.Text = _licHeadline.Text = d.Headline;
            _statusLicenceDetail.Text = _licDetail.Text = d.Detail;
            Paint(_statusLicence, d.SuppressionAllowed ? "Good" : "Bad");
            Paint(_licHeadline, d.SuppressionAllowed ? "Good" : "Bad");
            string warning = !d.ShowWarning ? "" : "Only " + d.GraceDaysLeft + " day" + (d.GraceDaysLeft == 1 ? "" : "s") +
                " left to confirm the licence. Connect this computer to the network.";
            Say(_statusLicenceWarning, warning);
            Say(_licWarning, warning);
            Say(_licNote, (s.ServerReachable ? "" : "The licence server could not be reached; this is the last known answer. ") +
                (string.IsNullOrEmpty(s.GateError) ? "" : "The licence could not be applied to the driver: " + s.GateError));
            _licCompany.Text = "Company:  " + (string.IsNullOrEmpty(r.CompanyName) ? "(not stated)" : r.CompanyName);
            _licExpiry.Text = "Expires:  " + (string.IsNullOrEmpty(r.ExpiryDate) ? "(not stated)" : r.ExpiryDate);
            _licKey.Text = "Key:  " + LicenseService.Mask(r.LicenseKey);
            _licRemove.IsEnabled = r.IsActivated;
        }

        void EnterKey()
        {
            // With no owner given, a WinForms dialog takes the active window (this one) as owner,
            // and its modal loop disables this window until it closes.
            try { using (var dlg = new ActivationForm(false)) dlg.ShowDialog(); }
            catch (Exception e) { MessageBox.Show(this, "The licence window could not open: " + e.Message, Title); }
            ShowSnapshot(LicenseService.Evaluate());
        }

        void RemoveKey()
        {
            if (MessageBox.Show(this, "Remove the licence key from this computer?\n\nNoise suppression stops until a key is entered again.",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            try { LicenseService.Deactivate(); }
            catch (Exception e) { MessageBox.Show(this, "The licence could not be removed: " + e.Message, Title); }
            ShowSnapshot(LicenseService.Evaluate());
        }

        // ---- Troubleshoot

        FrameworkElement BuildTroubleshoot()
        {
            _checkSummary = T("TroubleshootSummary", "Muted");
            _checkRefresh = MakeButton("TroubleshootRefresh", "Refresh", true, delegate { RunChecks(null); });
            _checkRefresh.Margin = new Thickness(0, 4, 0, 14);
            _checkList = new StackPanel { Name = "TroubleshootList" };
            return Page(1, _checkSummary, _checkRefresh, _checkList);
        }

        // Runs a fix (when given), then every check, reading the machine once for the checks and
        // the Status page. Off the UI thread unless wait is set, as both can start PowerShell and
        // wait for it; the results come back through the Dispatcher.
        void RunChecks(CheckResult fix, bool wait = false)
        {
            if (_busy) return;
            _busy = true;
            _checkRefresh.IsEnabled = _checkList.IsEnabled = false;
            _checkSummary.Text = fix == null ? "Running the checks..." : fix.FixLabel + "...";
            WaitCallback work = delegate
            {
                string error = "", path = "";
                bool installed = false;
                List<DeviceRecord> devices = null;
                List<CheckResult> results;
                if (fix != null)
                    try { fix.Fix(); } catch (Exception e) { error = fix.FixLabel + " stopped: " + e.Message + "  "; }
                try
                {
                    installed = Status.ApoComInstalled(out path);
                    devices = DeviceRecord.ReadAll();
                    results = Troubleshoot.RunAll(_bundle, devices);
                }
                catch (Exception e)
                {
                    results = new List<CheckResult> { new CheckResult { Level = CheckLevel.Warn, Title = "The checks could not run", Detail = e.Message } };
                }
                Action show = delegate
                {
                    _busy = false;
                    _checkRefresh.IsEnabled = _checkList.IsEnabled = true;
                    if (devices != null) ShowMachine(installed, path, devices);
                    ShowChecks(results, error);
                };
                if (wait) show(); else Dispatcher.BeginInvoke(show);
            };
            if (wait) work(null); else ThreadPool.QueueUserWorkItem(work);
        }

        void ShowChecks(List<CheckResult> results, string error)
        {
            int attention = results.Count(r => r.Level == CheckLevel.Warn || r.Level == CheckLevel.Fail);
            _checkSummary.Text = error + results.Count + " finding(s), " + (attention == 0 ? "none" : attention.ToString()) +
                " needing attention. Checked at " + DateTime.Now.ToString("HH:mm") + ".";
            Paint(_checkSummary, error.Length > 0 ? "Bad" : "Muted");
            _checkList.Children.Clear();
            foreach (CheckResult r in results)
            {
                var parts = new List<UIElement> { T(null, LevelBrush[(int)r.Level], 11, true, LevelWord[(int)r.Level]), T(null, "Ink", 14, true, r.Title) };
                if (!string.IsNullOrEmpty(r.Detail)) parts.Add(T(null, "Muted", text: r.Detail));
                CheckResult finding = r;
                if (!string.IsNullOrEmpty(r.FixLabel) && r.Fix != null)
                    parts.Add(MakeButton(null, r.FixLabel, true, delegate { RunChecks(finding); }));
                _checkList.Children.Add(Card(null, parts.ToArray()));
            }
        }

        // ---- verification switches

        // Walks the logical tree, so a control counts only while it is actually on its page.
        static FrameworkElement Find(DependencyObject root, string name)
        {
            var fe = root as FrameworkElement;
            if (fe != null && fe.Name == name) return fe;
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                FrameworkElement hit = child is DependencyObject ? Find((DependencyObject)child, name) : null;
                if (hit != null) return hit;
            }
            return null;
        }

        // Builds a window for one of the statics and runs body on it, which returns the exit code.
        // The window is closed after, and anything thrown is said and counts as a failure.
        static int WithWindow(string failed, Action<string> say, Func<ShellWindow, int> body)
        {
            ShellWindow win = null;
            try { return body(win = new ShellWindow(Licensing.LoadBundle(), false)); }
            catch (Exception e) { say(failed + e.GetType().Name + ": " + e.Message); return 1; }
            finally
            {
                if (win != null) { lock (Open) Open.Remove(win); try { win.Close(); } catch { } }
            }
        }

        // Runs what the dispatcher has queued above Background priority: layout, rendering and
        // the window messages a state change sends.
        static void Pump()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        static int Verdict(string name, int fails, Action<string> say)
        {
            say("");
            say(name + (fails == 0 ? " OK" : " FAILED   " + fails + " problem(s)"));
            return fails == 0 ? 0 : 1;
        }

        /// <summary>Checks every page holds its named controls; with <paramref name="selftest"/>, that a removed one is caught.</summary>
        /// <returns>0 when everything held, 1 otherwise.</returns>
        public static int VerifyAllPages(bool selftest, Action<string> say)
        {
            say("UI PAGES -- every page holds the controls it must have");
            say("");
            return WithWindow("UI PAGES FAILED   ", say, win =>
            {
                // Says a line for each control, and returns the ones it found missing.
                List<string> Missing()
                {
                    var missing = new List<string>();
                    for (int p = 0; p < Titles.Length; p++)
                        // The left column must offer the page too, or nobody can reach it.
                        foreach (string name in new[] { "Nav" + Titles[p] }.Concat(Required[p]))
                        {
                            bool ok = Find(name.StartsWith("Nav") ? (DependencyObject)win : win._pages[p], name) != null;
                            if (!ok) missing.Add(name);
                            say((ok ? "  ok    " : "  FAIL  ") + Titles[p] + " / " + name + (ok ? "" : "  -- missing"));
                        }
                    return missing;
                }

                int fails = Missing().Count;
                if (selftest)
                {
                    say("");
                    say("SELFTEST -- one control is taken off each page, and the check must miss it");
                    for (int p = 0; p < Titles.Length; p++)
                    {
                        // Every planted control sits in a StackPanel, so that is where it is taken from.
                        FrameworkElement el = Find(win._pages[p], Planted[p]);
                        var parent = el == null ? null : LogicalTreeHelper.GetParent(el) as Panel;
                        if (parent != null) parent.Children.Remove(el);
                    }
                    // The same check, on the planted window: a planted control it does not report
                    // as missing is a failure of the run.
                    fails += Planted.Except(Missing()).Count();
                }
                return Verdict("UI PAGES", fails, say);
            });
        }

        /// <summary>Renders one page, in the given theme, to a PNG.</summary>
        /// <returns>0 saved, 1 failed (the message is said), 2 no page has that title.</returns>
        public static int Screenshot(string outPath, string pageTitle, bool dark, Action<string> say)
        {
            int index = Array.FindIndex(Titles, t => string.Equals(t, (pageTitle ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                say("Unknown page \"" + pageTitle + "\". Known pages: " + string.Join(", ", Titles) + ".");
                return 2;
            }
            Theme.SetTheme(dark);
            return WithWindow("screenshot failed: ", say, win =>
            {
                win.Select(index);
                if (index == 1) win.RunChecks(null, true);
                // WPF lays out only a window that has been shown, so it is shown off screen.
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.Left = win.Top = -20000;
                win.ShowInTaskbar = win.ShowActivated = false;
                win.Show();
                Pump();
                var root = (FrameworkElement)win.Content;
                root.UpdateLayout();
                int w = (int)Math.Ceiling(root.ActualWidth), h = (int)Math.Ceiling(root.ActualHeight);
                var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(root);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bmp));
                string full = Path.GetFullPath(outPath);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                using (FileStream f = File.Create(full)) png.Save(f);
                say("saved " + full + "   " + Titles[index] + ", " + (dark ? "dark" : "light") + ", " + w + " x " + h);
                return 0;
            });
        }

        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern bool IsZoomed(IntPtr hwnd);

        /// <summary>Shows the window, switches the theme back and forth, and maximises it after each switch.</summary>
        /// <returns>0 when it could be maximised every time, 1 otherwise.</returns>
        public static int VerifyMaximiseSurvivesTheme(Action<string> say)
        {
            say("MAXIMISE -- the window can still be maximised after each theme switch");
            say("");
            return WithWindow("MAXIMISE FAILED   ", say, win =>
            {
                int fails = 0;
                win.ShowActivated = false;
                win.Show();
                Pump();
                // null is the theme the window opened in; then light, dark, light, dark, light.
                foreach (bool? dark in new bool?[] { null, false, true, false, true, false })
                {
                    if (dark.HasValue) { Theme.SetTheme(dark.Value); Pump(); }
                    // Maximisable means: the resize mode allows it, Windows shows the button
                    // (WS_MAXIMIZEBOX in GWL_STYLE), and the window really ends up maximised.
                    IntPtr h = new WindowInteropHelper(win).Handle;
                    bool mode = win.ResizeMode == ResizeMode.CanResize || win.ResizeMode == ResizeMode.CanResizeWithGrip;
                    bool button = h != IntPtr.Zero && (GetWindowLong(h, -16) & 0x00010000) != 0;
                    win.WindowState = WindowState.Maximized;
                    Pump();
                    bool state = win.WindowState == WindowState.Maximized, zoomed = h != IntPtr.Zero && IsZoomed(h);
                    win.WindowState = WindowState.Normal;
                    Pump();
                    bool ok = mode && button && state && zoomed;
                    if (!ok) fails++;
                    say((ok ? "  ok    " : "  FAIL  ") + (Theme.Dark ? "dark " : "light") + (dark.HasValue ? " after a switch" : " as opened") +
                        string.Format(":  resize mode {0}, maximise button {1}, reads Maximized {2}, Windows maximised it {3}", win.ResizeMode, button, state, zoomed));
                }
                return Verdict("MAXIMISE", fails, say);
            });
        }
    }
}
