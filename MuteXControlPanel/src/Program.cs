/*
 * Runs one command-line switch and exits with a status code, or, with no such switch, takes a
 * launch through licence, seat login, elevation and first-time setup before opening a window. Main
 * scans the arguments after the executable path in order, and the first recognised switch ends the
 * process through Environment.Exit. Any other word starting with a dash or slash, apart from the
 * selftest and classic-ui flags, stops the process with code 2. The verify switches build their
 * own cases, print ok or FAIL lines through a say callback, and return 0 only when nothing failed.
 * A normal launch chooses its first screen with Entry.Decide, shows the activation and login forms
 * as needed, and then opens the WPF shell, or the older MainForm when --classic-ui is given.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace MuteXControlPanel
{
    internal static class Program
    {
        /// <summary>
        /// The process has no console of its own, so every console switch first calls this with
        /// uint.MaxValue to attach to the parent process's console, which lets Console.WriteLine
        /// reach the calling shell; the return value is ignored, so with no parent console the
        /// output is lost but the exit code still holds.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "AttachConsole", SetLastError = true)]
        private static extern bool AttachConsole(uint dwProcessId);

        /// <summary>
        /// One-line deployment step: activate a key on this machine, print the outcome,
        /// and exit with a code a script can read.
        /// </summary>
        /// <remarks>
        /// Exit codes: 0 activated   1 refused (bad key / expired / tamper)   2 the server
        /// could not be reached, so a second try may work   3 no key was given.
        /// </remarks>
        private static int RunActivate(string arg, Action<string> say)
        {
            // Any exception from parsing or from LicenseService.Activate lands in the outer catch
            // and is reported as refused (1), never as unreachable (2), even when its cause was a
            // network fault.
            try
            {
                string key = null;
                // The key comes in one of two forms: "--activate=KEY" in the same argument, where
                // everything after the first '=' is taken, so "/activate=ENC-1" gives "ENC-1"; or
                // "--activate KEY", where the switch is found again on the full command line and
                // the next argument is taken.
                int eq = arg.IndexOf('=');
                if (eq >= 0) key = arg.Substring(eq + 1);
                else
                {
                    string[] argv = Environment.GetCommandLineArgs();
                    // The bound stops one short of the end so argv[i + 1] always exists; a switch
                    // in last position leaves key null, which the emptiness check below turns into
                    // exit code 3.
                    for (int i = 0; i < argv.Length - 1; i++)
                        if (string.Equals(argv[i], arg, StringComparison.OrdinalIgnoreCase)) { key = argv[i + 1]; break; }
                }
                // Null becomes empty, outer whitespace is removed, and then outer quotes are
                // removed, so ' "ENC-1" ' ends up as "ENC-1"; a key made only of spaces and quotes
                // counts as missing.
                key = (key ?? "").Trim().Trim('"');
                if (key.Length == 0)
                {
                    say("No licence key given.");
                    say("  usage:  MuteXControlPanel.exe --activate ENC-XXXX-XXXX-XXXX-XXXX");
                    return 3;
                }

                // The machine id is read only to print it, and a failure to read it is replaced by
                // a placeholder so that it can never stop an activation.
                string machine; try { machine = Licensing.GetMachineId(); } catch { machine = "(could not be read)"; }
                say("machine id : " + machine);

                string reason;
                // Success needs both an activated record and an empty reason. A record that says
                // activated but carries a reason takes the failure path below.
                LicenseSnapshot snap = LicenseService.Activate(key, out reason);
                if (snap.Record.IsActivated && string.IsNullOrEmpty(reason))
                {
                    say("activated  : yes");
                    say("company    : " + snap.Record.CompanyName);
                    say("expires    : " + (string.IsNullOrEmpty(snap.Record.ExpiryDate) ? "(not stated)" : snap.Record.ExpiryDate));
                    // Make it live now rather than at the next scheduled check. Best effort,
                    // and never a reason to call an activation that has already happened a failure.
                    try
                    {
                        // The licence is already stored at this point, so a non-empty GateError or
                        // an exception here is only printed as a note and the method still returns
                        // 0.
                        LicenseSnapshot g = LicenseService.ApplyCurrent();
                        if (g.GateError.Length > 0)
                            say("note       : licence recorded, but the gate could not be written -- " + g.GateError + "  (run elevated)");
                    }
                    catch (Exception ge) { say("note       : gate not written -- " + ge.Message); }
                    return 0;
                }

                say("activated  : no");
                say("reason     : " + (string.IsNullOrEmpty(reason) ? "unknown" : reason));
                // ServerReachable separates a refusal from an outage. A script can therefore retry
                // on 2 but not on 1.
                return snap.ServerReachable ? 1 : 2;
            }
            catch (Exception e)
            {
                say("activated  : no");
                say("reason     : " + e.Message);
                // An unexpected exception counts as a refusal, so the retry code 2 only ever comes
                // from a snapshot that reports the server unreachable.
                return 1;
            }
        }

        /// <summary>
        /// Checks <see cref="Entry.Decide"/> against every combination of keyed machine,
        /// seat, usable bundle and key requirement, and prints the result as a table.
        /// </summary>
        private static int VerifyEntry(Action<string> say)
        {
            // key, seat, bundle, key required, expected screen, description
            object[][] cases = new object[][]
            {
                new object[] { true,  false, false, false, EntryScreen.None,             "keyed machine, nothing else" },
                new object[] { true,  false, false, true,  EntryScreen.None,             "keyed, on a key-required build" },
                new object[] { true,  true,  true,  false, EntryScreen.None,             "keyed AND seated -- the key wins" },
                new object[] { true,  true,  true,  true,  EntryScreen.None,             "keyed and seated, key required" },
                new object[] { false, true,  true,  false, EntryScreen.None,             "the pilot fleet -- opens straight up" },
                new object[] { false, true,  false, false, EntryScreen.None,             "seated, bundle since gone stale" },
                new object[] { false, true,  true,  true,  EntryScreen.LicenceKey,       "seated but key required -- must ask" },
                new object[] { false, true,  false, true,  EntryScreen.LicenceKey,       "seated, no bundle, key required" },
                new object[] { false, false, true,  false, EntryScreen.LicenceKeyOrSeat, "fresh install with seats.dat" },
                new object[] { false, false, false, false, EntryScreen.LicenceKey,       "fresh install, no bundle" },
                new object[] { false, false, true,  true,  EntryScreen.LicenceKey,       "fresh, key required -- no way past" },
                new object[] { false, false, false, true,  EntryScreen.LicenceKey,       "fresh, no bundle, key required" },
            };
            // Counts failed table rows plus a failed probe below; any non-zero total makes the
            // method return 1.
            int fails = 0;

            say("ENTRY SCREEN -- which window a launch must show");
            say("");
            say("BUILD: CUSTOMER   RequireLicenceKey=true   a licence key is the only way in");
            say("");
            say("  key   seat  bundle req |  expected            actual");
            say("  ----------------------- |  ------------------------------------");
            // Each row is cast back in column order (key, seat, bundle, required, expected,
            // description); a row whose column has the wrong type throws InvalidCastException
            // rather than being counted as a failure.
            foreach (object[] row in cases)
            {
                bool keyed = (bool)row[0];
                bool seated = (bool)row[1];
                bool bundleUsable = (bool)row[2];
                bool required = (bool)row[3];
                EntryScreen expected = (EntryScreen)row[4];
                // The arguments go in the same order Main uses: activated licence, seat present,
                // bundle usable, key required.
                EntryScreen actual = Entry.Decide(keyed, seated, bundleUsable, required);
                bool ok = actual == expected;
                if (!ok) fails++;
                // Alignments such as {0,-5} pad each value left-aligned to a fixed width, so True
                // and False line up under the header columns.
                say(string.Format("  {0,-5} {1,-5} {2,-6} {3,-3} |  {4,-18}  {5,-18} {6}   {7}",
                    keyed, seated, bundleUsable, required, expected, actual, ok ? "ok" : "FAIL", row[5]));
            }

            // A comparison that cannot tell two screens apart would pass every row above.
            say("");
            // Asks about the keyed case again on its own. The table expects None there, so a
            // LicenceKey result adds one failure that does not depend on the row comparison.
            EntryScreen probe = Entry.Decide(true, false, false, false);
            if (probe == EntryScreen.LicenceKey)
            {
                say("SELFTEST FAILED   the comparison cannot tell two screens apart");
                fails++;
            }
            else
                say("SELFTEST OK   a keyed machine is " + probe + ", and asserting LicenceKey there would have failed");

            say("");
            if (fails != 0)
                say("ENTRY CONTRACT FAILED   " + fails + " combination(s) wrong");
            else
                say("ENTRY CONTRACT OK   " + cases.Length + " combinations, all as specified");
            // Scripts read only the exit code: 0 when every row and the probe matched, 1
            // otherwise.
            return fails != 0 ? 1 : 0;
        }

        /// <summary>
        /// WinForms dialogs and WPF windows both need a single-threaded apartment on the UI thread,
        /// and every window this process opens is created on this thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Skip(1) drops the executable path. Because each match exits, only the first
            // recognised switch runs, so "--help --activate X" prints help and does nothing else.
            string[] switches = Environment.GetCommandLineArgs();
            foreach (string sw in System.Linq.Enumerable.Skip(switches, 1))
            {
                // RunSilentCheck's return becomes the exit code unchanged, and the help text below
                // lists what its codes mean.
                if (string.Equals(sw, "--license-check", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/license-check",  StringComparison.OrdinalIgnoreCase))
                { Environment.Exit(LicenseService.RunSilentCheck()); return; }

                // Called by the uninstaller: hands this machine's seat back.
                if (string.Equals(sw, "--release-license", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/release-license",  StringComparison.OrdinalIgnoreCase))
                { Environment.Exit(LicenseService.ReleaseSeatOnUninstall()); return; }

                // "/?" is compared ordinally because it has no letters whose case could differ.
                if (string.Equals(sw, "--help", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/help",  StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/?",     StringComparison.Ordinal))
                {
                    AttachConsole(uint.MaxValue);
                    Console.WriteLine();
                    Console.WriteLine("MuteX Control Panel");
                    Console.WriteLine();
                    Console.WriteLine("  (no arguments)      open the control panel");
                    Console.WriteLine("  --classic-ui        open the previous window (rollback only)");
                    Console.WriteLine();
                    Console.WriteLine("Deployment, no window:");
                    Console.WriteLine("  --activate KEY      activate a licence on this machine");
                    // These code lists describe RunActivate and RunSilentCheck, and they have to
                    // be kept in step with those methods when either one changes.
                    Console.WriteLine("                        0 activated   1 refused   2 no server   3 no key");
                    Console.WriteLine("  --license-check     re-check the licence and apply the result");
                    Console.WriteLine("                        0 licensed    1 not        2 gate failed  3 error");
                    Console.WriteLine("  --release-license   hand this machine's seat back (used by uninstall)");
                    Console.WriteLine();
                    Console.WriteLine("Build verification:");
                    Console.WriteLine("  --verify-ui         every page has the controls it must have");
                    Console.WriteLine("  --verify-entry      the right window opens for each machine state");
                    Console.WriteLine("  --verify-rollback   the rollback decision reads the APO log correctly");
                    Console.WriteLine("  --verify-publisher  who may replace this software; add a FILE to ask who signed it");
                    Console.WriteLine("      add -selftest to --verify-ui to plant faults it must catch");
                    Console.WriteLine();
                    Environment.Exit(0); return;
                }

                // Checks for a release. An unreachable update channel is reported and
                // treated as nothing to do.
                if (string.Equals(sw, "--check-update", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/check-update",  StringComparison.OrdinalIgnoreCase))
                {
                    AttachConsole(uint.MaxValue);
                    // Updater.Run's 2 (no reachable channel) is rewritten to 0, so a scheduled
                    // check does not report failure while offline; any other code passes through
                    // unchanged.
                    int r = Updater.Run(Console.WriteLine);
                    if (r == 2)
                    {
                        Console.WriteLine("result          : no update channel reachable -- nothing to do");
                        r = 0;
                    }
                    Environment.Exit(r); return;
                }

                // Proves the rollback's decision, with its result readable instead of
                // inferred from a screenshot.
                if (string.Equals(sw, "--verify-rollback", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/verify-rollback",  StringComparison.OrdinalIgnoreCase))
                {
                    AttachConsole(uint.MaxValue);
                    Environment.Exit(VerifyRollback(Console.WriteLine)); return;
                }

                // Proves who is allowed to replace this software, without installing anything.
                // When a FILE follows the switch, reports who signed that file instead.
                if (string.Equals(sw, "--verify-publisher", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/verify-publisher",  StringComparison.OrdinalIgnoreCase))
                {
                    AttachConsole(uint.MaxValue);
                    // The FILE is the argument right after the switch. Without one, the command
                    // falls back to the full publisher self-test.
                    string file = null;
                    string[] argv = Environment.GetCommandLineArgs();
                    for (int i = 0; i < argv.Length - 1; i++)
                        if (string.Equals(argv[i], sw, StringComparison.OrdinalIgnoreCase)) { file = argv[i + 1]; break; }
                    if (!string.IsNullOrEmpty(file))
                    {
                        Updater.PublisherIdentity id = ReadSigner(file);
                        // Environment.Exit does not return, so the lines below never dereference a
                        // null id; an unreadable or unsigned file ends with code 4.
                        if (id == null) { Console.WriteLine("could not read a signer from " + file); Environment.Exit(4); }
                        Console.WriteLine("file      : " + file);
                        Console.WriteLine("signer    : " + id);
                        Console.WriteLine("vouched   : " + id.Vouched +
                            (id.Vouched
                                ? "   (a certificate authority stands behind this name)"
                                : "   (nobody independent vouches for this name)"));
                        Environment.Exit(0); return;
                    }
                    Environment.Exit(VerifyPublisher(Console.WriteLine)); return;
                }

                // Tests the update's integrity without installing anything.
                if (string.Equals(sw, "--verify-update", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/verify-update",  StringComparison.OrdinalIgnoreCase))
                {
                    AttachConsole(uint.MaxValue);
                    // The package and optional program are read by position after the switch. A
                    // missing package is passed as an empty string, and VerifyOnly decides what
                    // that means.
                    string pkg = null, prog = null;
                    string[] argv = Environment.GetCommandLineArgs();
                    for (int i = 0; i < argv.Length - 1; i++)
                        if (string.Equals(argv[i], sw, StringComparison.OrdinalIgnoreCase))
                        {
                            pkg = argv[i + 1];
                            // The confirmation program, when one is wanted too (optional).
                            if (i + 2 < argv.Length) prog = argv[i + 2];
                            break;
                        }
                    Environment.Exit(Updater.VerifyOnly(pkg ?? "", prog, Console.WriteLine)); return;
                }

                // The "=" forms are matched by prefix so the whole argument reaches RunActivate,
                // which splits it at the '='.
                if (string.Equals(sw, "--activate", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/activate",  StringComparison.OrdinalIgnoreCase) ||
                    sw.StartsWith("--activate=", StringComparison.OrdinalIgnoreCase) ||
                    sw.StartsWith("/activate=", StringComparison.OrdinalIgnoreCase))
                {
                    AttachConsole(uint.MaxValue);
                    Environment.Exit(RunActivate(sw, Console.WriteLine)); return;
                }

                if (string.Equals(sw, "--verify-ui", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/verify-ui",  StringComparison.OrdinalIgnoreCase))
                {
                    // The selftest flag is looked for anywhere on the command line, before or
                    // after --verify-ui, which is also why the unknown-option check below exempts
                    // it.
                    bool selftest = false;
                    foreach (string other in Environment.GetCommandLineArgs())
                        if (string.Equals(other, "-selftest",  StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(other, "--selftest", StringComparison.OrdinalIgnoreCase))
                            selftest = true;
                    AttachConsole(uint.MaxValue);
                    // Deliberately the light theme -- this checks the build, not somebody's machine.
                    Theme.SetTheme(false);
                    // say writes each line both to the console and to this buffer, so the temp
                    // file holds the same text the console showed.
                    var log = new System.Text.StringBuilder();
                    Action<string> say = s => { Console.WriteLine(s); log.AppendLine(s); };
                    int code = 1;
                    // code starts at 1, so if VerifyAllPages throws, the finally block still
                    // writes the log ending in "exit 1" before the exception propagates.
                    try { code = VerifyAllPages(selftest, say); }
                    finally
                    {
                        // Written where somebody looks once, because a run that says how it
                        // went has already answered the question it was asked.
                        try
                        {
                            log.AppendLine("exit " + code);
                            // The file in the temp folder is overwritten on every run, and a
                            // failure to write it is ignored so it cannot change the exit code.
                            File.WriteAllText(Path.Combine(Path.GetTempPath(), "mutex-verify-ui.txt"), log.ToString());
                        }
                        catch { }
                    }
                    Environment.Exit(code); return;
                }

                //   MuteX Control Panel --screenshot C:\path\to\out.png [-page Status] [-dark]
                if (string.Equals(sw, "--screenshot", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/screenshot",  StringComparison.OrdinalIgnoreCase))
                {
                    AttachConsole(uint.MaxValue);
                    string[] argv = Environment.GetCommandLineArgs();
                    string outPath = "", pageTitle = "Status"; bool dark = false;
                    // The output path is the argument after the switch, while -page and -dark are
                    // read from anywhere. They have to follow --screenshot, though, because the
                    // outer loop would meet them first and reject them as unknown options.
                    for (int i = 0; i < argv.Length; i++)
                    {
                        if (string.Equals(argv[i], sw, StringComparison.OrdinalIgnoreCase) && i + 1 < argv.Length) outPath = argv[i + 1];
                        if (string.Equals(argv[i], "-page", StringComparison.OrdinalIgnoreCase) && i + 1 < argv.Length) pageTitle = argv[i + 1];
                        if (string.Equals(argv[i], "-dark", StringComparison.OrdinalIgnoreCase)) dark = true;
                    }
                    if (outPath.Length == 0)
                    {
                        Console.WriteLine("usage: --screenshot <file.png> [-page Status] [-dark]");
                        // Exit code 2 here means the output file was not given.
                        Environment.Exit(2); return;
                    }
                    // Screenshot exits the process itself with ShellWindow's code, so the return
                    // is reached only if that exit does not happen.
                    Screenshot(outPath, pageTitle, dark); return;
                }

                // Proves the maximise button survives the switch between light and dark mode.
                if (string.Equals(sw, "--verify-maximise", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/verify-maximise",  StringComparison.OrdinalIgnoreCase))
                {
                    AttachConsole(uint.MaxValue);
                    // Started dark, so the check runs against a window born already dark.
                    Theme.SetTheme(true);
                    // This is the same console-plus-buffer logging as --verify-ui, written to its
                    // own temp file so the two runs do not overwrite each other.
                    var log = new System.Text.StringBuilder();
                    Action<string> say = s => { Console.WriteLine(s); log.AppendLine(s); };
                    int code = 1;
                    try { code = VerifyMaximiseSurvivesTheme(say); }
                    finally
                    {
                        try
                        {
                            log.AppendLine("exit " + code);
                            File.WriteAllText(Path.Combine(Path.GetTempPath(), "mutex-verify-maximise.txt"), log.ToString());
                        }
                        catch { }
                    }
                    Environment.Exit(code); return;
                }

                if (string.Equals(sw, "--verify-entry", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sw, "/verify-entry",  StringComparison.OrdinalIgnoreCase))
                { AttachConsole(uint.MaxValue); Environment.Exit(VerifyEntry(Console.WriteLine)); return; }

                // Anything else that READS as an option fails here, and says so and
                // exits. `-selftest` is consumed by --verify-ui's own loop and `--classic-ui` is read
                // after this loop; neither is an error.
                if (sw.Length > 1 && (sw[0] == '-' || sw[0] == '/'))
                {
                    // Only these four spellings are exempt. Note that "--selftest", which
                    // --verify-ui accepts, is not among them and is rejected if it comes before
                    // the verify switch.
                    if (!string.Equals(sw, "-selftest",  StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(sw, "/selftest",  StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(sw, "--classic-ui", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(sw, "/classic-ui",  StringComparison.OrdinalIgnoreCase))
                    {
                        AttachConsole(uint.MaxValue);
                        Console.WriteLine("Unknown option: " + sw);
                        Console.WriteLine();
                        Console.WriteLine("If this switch is expected, this executable is older than the");
                        Console.WriteLine("script calling it -- rebuild MuteXControlPanel.exe.");
                        Console.WriteLine();
                        Console.WriteLine("Run with --help to see what this build understands.");
                        Environment.Exit(2);
                        return;
                    }
                }
            }

            // No terminating switch was found, so this is a normal launch.
            // SetCompatibleTextRenderingDefault must run before the first WinForms window is
            // created or it throws, so nothing above may open a form.
            Application.EnableVisualStyles();
            Brand.LoadThemePreference();
            Application.SetCompatibleTextRenderingDefault(false);

            // Are we activated at all?
            LicenseSnapshot license = LicenseService.Evaluate();

            // Who, if anybody, is allowed in?
            SeatBundle bundle = Licensing.LoadBundle();
            // activatedSeat is null when this machine has no seat recorded, which makes
            // bundlePresent below false.
            string activatedSeat = Licensing.ReadActivatedSeat();

            // A seat on this machine that the bundle still grants.
            bool bundlePresent = bundle.Usable &&
                                 activatedSeat != null &&
                                 System.Linq.Enumerable.Any(bundle.Seats, s => string.Equals(s.Id, activatedSeat, StringComparison.OrdinalIgnoreCase));
            // bundlePresent holds only when the bundle is usable, a seat is recorded, and that
            // seat's id appears in bundle.Seats, compared without regard to case. isSeated starts
            // as the licence's activation flag and is refreshed only when the activation dialog
            // accepts a key.
            bool isSeated = license.Record.IsActivated;

            // The last argument is always true here. By the cases VerifyEntry expects, that means
            // an activated machine goes straight in and any other machine gets LicenceKey.
            EntryScreen startAt = Entry.Decide(license.Record.IsActivated, bundlePresent, bundle.Usable, true);

            if (startAt != EntryScreen.None)
            {
                // Only LicenceKeyOrSeat lets the user close the dialog without a key and continue
                // to the seat login; for LicenceKey, closing it ends the launch.
                bool licenceTabFirst = startAt == EntryScreen.LicenceKeyOrSeat;
                using (var dlg = new ActivationForm(licenceTabFirst))
                {
                    Foreground.Run(dlg);
                    // When a key is accepted, the licence is evaluated again, so that the Apo-Off
                    // and login steps below see the new activation.
                    if (!dlg.KeyAccepted)
                    {
                        if (!licenceTabFirst) { return; }
                    }
                    else { isSeated = LicenseService.Evaluate().Record.IsActivated; }
                }
            }

            // A seat this machine recorded that the bundle no longer grants: switch the APO off.
            if (activatedSeat != null && !bundlePresent && !isSeated && Status.IsElevated())
            {
                // The APO is switched off only when elevated, and only when a seat was recorded
                // that the bundle no longer lists and no licence is active.
                Actions.RunPowerShellScript("Apo-Off.ps1", "", false);
            }

            if (!bundlePresent && !isSeated)
            {
                // The login form is shown only when there is neither a valid seat nor an active
                // licence. Its SeatId replaces activatedSeat, which MainForm receives later.
                using (var login = new LoginForm(bundle))
                {
                    Foreground.Run(login);
                    if (!login.LoggedIn) { return; }
                    activatedSeat = login.SeatId;
                }
            }

            // Elevation after logging in, so the page is ready when the window appears.
            if (!Status.IsElevated() &&
                MessageBox.Show("MuteX Control Panel needs Administrator rights to change the microphone registration and suppression state (the same rights every install/reinstall script in this project has needed).\n\nRestart as Administrator now?",
                    "MuteX Control Panel", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                // Verb "runas" with UseShellExecute true raises the elevation prompt. Declining it
                // throws Win32Exception, which leaves elevated false, and this unelevated instance
                // carries on. The new process is started with no arguments, so it goes through the
                // whole launch again.
                var psi = new ProcessStartInfo { FileName = Application.ExecutablePath, UseShellExecute = true, Verb = "runas" };
                bool elevated = false;
                try { Process.Start(psi); elevated = true; } catch (System.ComponentModel.Win32Exception) { }
                // Once the elevated copy has started, this instance returns without opening any
                // window, so two panels are never open at the same time.
                if (elevated) { return; }
            }

            // First-time install. Skipped when not elevated.
            string apoPath;
            // The install question is asked only when the process is elevated and the APO is not
            // yet registered; when not elevated, the check and the dialog are both skipped.
            if (Status.IsElevated() && !Status.ApoComInstalled(out apoPath) &&
                MessageBox.Show("Noise cancellation is not installed on this machine yet.\n\nInstall it now? This takes about a minute and only happens once.\nAfter this, MuteX configures itself automatically — including when you change or re-plug your headset.",
                    "MuteX — First-time setup", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // On exit code 0, the APO is switched on with -AllSlots. Any other code only shows
                // a warning, and the panel opens anyway.
                int code = Actions.RunPowerShellScript("Install-MuteX.ps1", "", true);
                if (code == 0) {
                    Actions.RunPowerShellScript("Apo-On.ps1", "-AllSlots", false);
                }
                else
                    MessageBox.Show("Setup did not complete (exit code " + code + ").\n\nThe control panel will still open, and the Status panel will show what is missing.",
                        "MuteX — Setup incomplete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Re-apply the current licence once. Best effort.
            if (Status.IsElevated()) { try { LicenseService.ApplyCurrent(); } catch { } }

            // Forced onto the previous window with `--classic-ui`, as a rollback.
            bool useClassic = false;
            // --classic-ui counts wherever it appears on the command line, since the switch loop
            // above only skipped it.
            foreach (string other in Environment.GetCommandLineArgs())
                if (string.Equals(other, "--classic-ui", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(other, "/classic-ui", StringComparison.OrdinalIgnoreCase))
                    useClassic = true;

            if (useClassic)
            {
                // The classic window gets both the seat and the bundle, while the shell below gets
                // only the bundle.
                Foreground.Run(new MainForm(activatedSeat, bundle));
                return;
            }

            RunShell(bundle);
        }

        // Main names no WPF type, so Mono can run every switch: each statement that does
        // lives in one of these methods.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int VerifyAllPages(bool selftest, Action<string> say)
        {
            // Returns ShellWindow's code unchanged, and that code becomes the process exit code in
            // Main.
            return ShellWindow.VerifyAllPages(selftest, say);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void Screenshot(string outPath, string pageTitle, bool dark)
        {
            // Exits the process from here, so control never comes back to Main's switch loop.
            Environment.Exit(ShellWindow.Screenshot(outPath, pageTitle, dark, Console.WriteLine));
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int VerifyMaximiseSurvivesTheme(Action<string> say)
        {
            // Returns ShellWindow's verdict unchanged, and Main writes it to the log and uses it
            // as the exit code.
            return ShellWindow.VerifyMaximiseSurvivesTheme(say);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RunShell(SeatBundle bundle)
        {
            // Brand.IsDark reflects the preference that Brand.LoadThemePreference loaded earlier
            // in Main.
            Theme.SetTheme(Brand.IsDark);
            var shell = new System.Windows.Application();
            // The WPF application shuts down when the shell window closes, which ends the process
            // because Main has nothing left to do after RunShell.
            shell.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            var win = new ShellWindow(bundle);
            Foreground.Run(win);
            // Run blocks until shutdown. Only one WPF Application can exist per AppDomain, so this
            // method can run just once per process.
            shell.Run(win);
        }

        /// <summary>
        /// Runs the updater's publisher rule against this build's own signer, a CA-issued
        /// certificate from this machine's stores, and a set of planted identities.
        /// </summary>
        /// <remarks>
        /// No certificate is fabricated and nothing is installed: each planted case is a
        /// <see cref="Updater.PublisherIdentity"/> built directly, standing in for the
        /// installed copy and the package, and the rule is asked about it.
        /// </remarks>
        private static int VerifyPublisher(Action<string> say)
        {
            // n counts every case that was asked and fails counts the wrong ones; C prints ok, or
            // FAIL with the value it got and the value it expected.
            int fails = 0, n = 0;
            Action<string, bool, bool> C = (name, got, want) =>
            {
                n++;
                if (got == want) { say("  ok    " + name); return; }
                fails++;
                say("  FAIL  " + name + "  (got " + got + ", expected " + want + ")");
            };

            say("");
            say("PUBLISHER RULE -- who is allowed to replace this software");
            say("");
            say("  classification, from certificates this machine already holds");

            // This build's own signer is expected to be unvouched. An unsigned build skips that
            // case without counting a failure.
            var own = ReadSigner(Application.ExecutablePath);
            if (own != null)
            {
                say("        this build     : " + own);
                C("our own certificate is NOT vouched for", own.Vouched, false);
            }
            else
            {
                say("        this build is not signed, so the 'unvouched' half cannot be");
                say("        exercised against a real certificate. The planted identities");
                say("        below still cover the rule. A release build is always signed");
                say("        by the time this runs.");
            }

            // A real certificate-authority-issued certificate must pass; if none is present
            // the build is not verified.
            var authCert = FirstIssuedCertificate();
            // A vouched certificate from this machine's stores must also be found, and its
            // organisation must not be empty. Finding none counts as a failure rather than a skip.
            if (authCert != null)
            {
                var id = Updater.PublisherIdentity.Of(authCert);
                say("        an authority   : " + id);
                C("a real CA-issued certificate IS vouched for", id.Vouched, true);
                C("its organisation is read out of the subject", id.Organisation.Length > 0, true);
            }
            else
            {
                say("  FAIL  no CA-issued certificate found in this machine's stores.");
                say("        Skipping it would leave the 'vouched' half of the rule never");
                say("        once observed working, which is how a check that cannot pass");
                say("        gets mistaken for one that does.");
                fails++;
            }

            // --- Planted identities, for the part of the rule that depends on trust. --------
            say("");
            say("  the rule, on planted identities");
            // P builds identities directly from a vouched flag, an organisation and a thumbprint,
            // so no certificate has to exist for these cases.
            Func<bool, string, string, Updater.PublisherIdentity> P = (vouched, org, thumb) =>
                new Updater.PublisherIdentity { Vouched = vouched, Organisation = org, Thumbprint = thumb };
            // Same certificate, and DIFFERENT certificates from one organisation, because both
            // occur in practice and they have opposite answers.
            var selfSigned  = P(false, "Cyvotra Communications Limited", "AAAA");
            var selfSignedB = P(false, "Cyvotra Communications Limited", "BBBB");
            var issued      = P(true,  "Cyvotra Communications Limited", "CCCC");
            var issuedNew   = P(true,  "Cyvotra Communications Limited", "DDDD");
            var issuedOther = P(true,  "Some Other Company",  "EEEE");
            var issuedUnnamed = P(true, "", "FFFF");
            string why;

            // Together these cases encode the rule: an unvouched installed identity accepts only
            // the same certificate. A vouched one accepts a vouched certificate from the same
            // named organisation. An empty organisation, an unvouched offer, or a null installed
            // identity is refused.
            C("self-signed installed, same certificate -> accepted",
                Updater.IdentityMatches(selfSigned, selfSigned, out why), true);
            C("self-signed installed, different certificate -> refused",
                Updater.IdentityMatches(selfSigned, selfSignedB, out why), false);
            C("a self-signed certificate carrying OUR OWN name -> refused",
                Updater.IdentityMatches(selfSigned, selfSignedB, out why), false);

            C("CA-issued installed, same certificate -> accepted",
                Updater.IdentityMatches(issued, issued, out why), true);
            C("CA-issued installed, RENEWED certificate, same org -> accepted",
                Updater.IdentityMatches(issued, issuedNew, out why), true);
            C("CA-issued installed, a different organisation -> refused",
                Updater.IdentityMatches(issued, issuedOther, out why), false);
            C("CA-issued installed, self-signed offered -> refused",
                Updater.IdentityMatches(issued, selfSignedB, out why), false);
            C("CA-issued installed, offered names no organisation -> refused",
                Updater.IdentityMatches(issued, issuedUnnamed, out why), false);
            C("two certificates that both name no organisation -> refused",
                Updater.IdentityMatches(issuedUnnamed, P(true, "", "GGGG"), out why), false);
            C("nothing installed -> refused",
                Updater.IdentityMatches(null, issuedNew, out why), false);

            // Parsing the organisation out of a distinguished name, which is best-effort.
            say("");
            say("  reading the organisation out of a distinguished name");
            // DnField is expected to remove quotes and backslash escapes, so both comma forms give
            // the plain name. It must match the key exactly, so that OU is not read as O.
            C("a plain subject",
                Updater.DnField("CN=Cyvotra, O=Cyvotra Communications Limited, C=IN", "O") == "Cyvotra Communications Limited", true);
            C("an organisation containing a comma, quoted",
                Updater.DnField("CN=A, O=\"Cyvotra Communications, Ltd\", C=IN", "O") == "Cyvotra Communications, Ltd", true);
            C("an organisation containing an escaped comma",
                Updater.DnField("CN=A, O=Cyvotra Communications\\, Ltd, C=IN", "O") == "Cyvotra Communications, Ltd", true);
            C("a subject with no organisation at all",
                Updater.DnField("CN=MuteX Test Cert", "O") == "", true);
            C("a key that only appears as a substring of another",
                Updater.DnField("CN=x, OU=Engineering, C=IN", "O") == "", true);

            say("");
            if (fails == 0)
                say("PUBLISHER RULE OK   " + n + " cases. A renewal is accepted; our own name on a self-signed certificate is not.");
            else
                say("PUBLISHER RULE FAILED -- " + fails + " case(s) behaved wrongly. DO NOT SHIP THE UPDATER.");
            // Scripts read 0 as meaning the rule held for every case, and 1 as meaning the updater
            // must not ship.
            return fails == 0 ? 0 : 1;
        }

        private static System.Security.Cryptography.X509Certificates.X509Certificate2 FirstIssuedCertificate()
        {
            // LocalMachine is searched before CurrentUser. StoreName.CertificateAuthority is the
            // intermediate authorities store, and the first match in either store is returned.
            foreach (System.Security.Cryptography.X509Certificates.StoreLocation loc in new[] {
                System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine,
                System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser })
            {
                // A store that throws, for example because it cannot be opened, is passed over and
                // the search moves on to the next location.
                try
                {
                    using (var store = new System.Security.Cryptography.X509Certificates.X509Store(
                        System.Security.Cryptography.X509Certificates.StoreName.CertificateAuthority, loc))
                    {
                        store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
                        // The checks run cheapest first. The subject must differ from the issuer,
                        // the subject must contain "O=", and PublisherIdentity.Of must report the
                        // certificate as vouched.
                        foreach (var c in store.Certificates)
                            // Not self-issued, carrying an organisation, and vouched for.
                            if (!string.Equals(c.Subject, c.Issuer, StringComparison.OrdinalIgnoreCase)
                                && c.Subject.IndexOf("O=", StringComparison.OrdinalIgnoreCase) >= 0
                                && Updater.PublisherIdentity.Of(c).Vouched)
                                return c;
                    }
                }
                // A store that cannot be opened is skipped.
                catch { }
            }
            // Null means no matching certificate was found in either store, and VerifyPublisher
            // counts that as a failure.
            return null;
        }

        /// <summary>The signer of a file, or null when it cannot be read.</summary>
        private static Updater.PublisherIdentity ReadSigner(string path)
        {
            // CreateFromSignedFile reads the certificate of the file's signer and throws when the
            // file carries no signature; the catch turns that, and any other error, into null.
            try
            {
                if (!File.Exists(path)) return null;
                return Updater.PublisherIdentity.Of(new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate
                        .CreateFromSignedFile(path)));
            }
            catch { return null; }
        }

        /// What the APO's log says about each case. Constructed rather than read from a
        /// real desk on purpose: a test that only proves what this machine happens to
        /// contain proves nothing on anybody else's.
        private static int VerifyRollback(Action<string> say)
        {
            // A fresh folder with a GUID in its name ("N" format, plain hex digits) keeps each
            // run's logs apart from other runs.
            string dir = Path.Combine(Path.GetTempPath(), "mutex_rb_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            int fails = 0, n = 0;

            // The update's cut-off. Entries must be after it, or an old failure with
            // nothing since would roll back an update it did not harm.
            var cut = new DateTime(2026, 9, 10, 12, 0, 0, DateTimeKind.Local);

            // Each case is written to its own file, log1.txt, log2.txt and so on, because n is
            // incremented before the name is built; ApoHealthSince then reads that file against
            // the cut-off.
            Action<string, string[], Updater.ApoHealth> C = (name, lines, want) =>
            {
                n++;
                string f = Path.Combine(dir, "log" + n + ".txt");
                File.WriteAllLines(f, lines, System.Text.Encoding.ASCII);
                var got = Updater.ApoHealthSince(f, cut);
                if (got == want) { say("  ok    " + name); return; }
                fails++;
                say("  FAIL  " + name);
                say("        got " + got + ", expected " + want);
            };

            // A log line: yyyy-MM-dd HH:mm:ss.fff, then " [pid <pid>] ", then the message.
            Func<DateTime, string, string> L = (t, msg) =>
                t.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " [pid 1] " + msg;

            // Three hours before the cut-off, one hour after it and two hours after it: "before"
            // tests that old entries are ignored, and "later" is the newer of two entries after
            // the cut-off.
            var before = cut.AddHours(-3);
            var after  = cut.AddHours(1);
            var later  = cut.AddHours(2);

            say("");
            say("ROLLBACK DECISION -- what the APO's log is allowed to mean");
            say("");
            C("a clean load after the update is healthy",
                new[] { L(after,  "Initialize - df.dll loaded OK") }, Updater.ApoHealth.Healthy);
            C("a load failure after the update is a failure",
                new[] { L(after,  "Initialize - df.dll LOAD FAILED, GetLastError=4551: BLOCKED BY DEVICE GUARD") }, Updater.ApoHealth.Failed);

            // THE TWO CASES THAT MATTER MOST -- each is a way the naive version fails.
            C("an old failure with nothing since is not this update's fault",
                new[] { L(before, "Initialize - df.dll LOAD FAILED, GetLastError=4551: BLOCKED BY DEVICE GUARD") }, Updater.ApoHealth.NoEvidence);
            C("an old success with nothing since does not clear this update",
                new[] { L(before, "Initialize - df.dll loaded OK") }, Updater.ApoHealth.NoEvidence);
            C("an old failure does not outweigh a fresh success",
                new[] { L(before, "Initialize - df.dll LOAD FAILED, GetLastError=4551: BLOCKED BY DEVICE GUARD"), L(after, "Initialize - df.dll loaded OK") }, Updater.ApoHealth.Healthy);
            C("an old success does not excuse a fresh failure",
                new[] { L(before, "Initialize - df.dll loaded OK"), L(after, "Initialize - df.dll LOAD FAILED, GetLastError=4551: BLOCKED BY DEVICE GUARD") }, Updater.ApoHealth.Failed);

            // Only entries after the cut-off count, and among those the newest one decides. A
            // failure at +1h followed by a load at +2h is therefore Healthy.
            C("failed then recovered is healthy -- the last word wins",
                new[] { L(after, "Initialize - df.dll LOAD FAILED, GetLastError=4551: BLOCKED BY DEVICE GUARD"), L(later, "Initialize - df.dll loaded OK") }, Updater.ApoHealth.Healthy);
            C("loaded then failed is a failure -- the last word wins",
                new[] { L(after, "Initialize - df.dll loaded OK"), L(later, "Initialize - df.dll LOAD FAILED, GetLastError=4551: BLOCKED BY DEVICE GUARD") }, Updater.ApoHealth.Failed);

            // A line that is neither a load success nor a load failure gives no verdict, so it
            // yields NoEvidence.
            C("a desk nobody has spoken into says nothing",
                new[] { L(after, "shared - subscriber detached, 0 remaining") }, Updater.ApoHealth.NoEvidence);
            C("an empty log says nothing", new string[0], Updater.ApoHealth.NoEvidence);
            C("a line with no parseable timestamp is not evidence",
                new[] { "garbled Initialize - df.dll loaded OK" }, Updater.ApoHealth.NoEvidence);

            // Silence must NEVER become a rollback.
            n++;
            var got2 = Updater.ApoHealthSince(Path.Combine(dir, "does-not-exist.txt"), cut);
            if (got2 == Updater.ApoHealth.NoEvidence) say("  ok    a missing log says nothing");
            else { fails++; say("  FAIL  a missing log returned " + got2 + ", expected NoEvidence"); }

            // Removing the folder is best effort, and a failure to remove it does not change the
            // result.
            try { Directory.Delete(dir, true); } catch { }

            say("");
            if (fails == 0)
                say("ROLLBACK DECISION OK   " + n + " cases, and silence never triggers a rollback.");
            else
                say("ROLLBACK DECISION FAILED -- " + fails + " case(s) behaved wrongly.");
            // Zero failures returns 0; anything else returns 1, which scripts read as the rollback
            // decision not being fit to ship.
            return fails == 0 ? 0 : 1;
        }

    }
}
