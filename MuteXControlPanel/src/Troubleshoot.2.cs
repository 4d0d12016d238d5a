/*
 * Builds the diagnostics list shown to the user. RunAll wraps RunAllCore so that any exception
 * becomes one extra warning. RunAllCore appends CheckResult entries in a fixed order: installation
 * and companion files, log folder, microphones, recent driver activity, then licence. Each entry
 * carries a level, and repairable failures also carry a label and a Fix delegate that runs
 * PowerShell scripts through Actions. CheckCompanionFile serves both file checks and reuses the
 * installation check's reinstall fix, and a closing summary is inserted at the top only when every
 * earlier entry is Ok.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MuteXControlPanel
{
    /// <summary>
    /// Explains why the installation might be present but NOT working, using plain words and
    /// offering a fix button for each problem.
    /// </summary>
    public static class Troubleshoot
    {
        /// <summary>Never returns null and never throws: a diagnostics screen that crashes is useless.</summary>
        public static List<CheckResult> RunAll(SeatBundle bundle, List<DeviceRecord> devices)
        {
            // The list is created here rather than inside RunAllCore, so entries added before an
            // exception survive and are returned along with the warning.
            var r = new List<CheckResult>();
            try { RunAllCore(r, bundle, devices); }
            catch (System.Exception e)
            {
                // Appended after whatever checks already ran, so the user sees the partial results
                // plus the reason the rest stopped.
                r.Add(new CheckResult { Level = CheckLevel.Warn,
                    Title = "Some checks could not run",
                    Detail = e.Message });
            }
            return r;
        }

        private static void RunAllCore(List<CheckResult> r, SeatBundle bundle, List<DeviceRecord> devices)
        {
            // ---- installation ---------------------------------------------
            string dll;
            // dll receives the registered driver path, which serves as the Ok detail and as the
            // folder for the companion-file checks.
            bool installed = Status.ApoComInstalled(out dll);
            r.Add(installed
                ? new CheckResult { Level = CheckLevel.Ok,
                    Title = "Noise cancellation is installed",
                    Detail = dll }
                : new CheckResult { Level = CheckLevel.Fail,
                    Title = "Noise cancellation is NOT installed",
                    Detail = "The audio driver is not registered on this computer. Nothing will be " +
                             "suppressed until it is installed.",
                    FixLabel = "Install now",
                    Fix = () =>
                    {
                        // Apo-On runs only when the installer returns exit code 0, so a failed
                        // install does not go on to enable the slots.
                        if (Actions.RunPowerShellScript("Install-MuteX.ps1", "", true) == 0)
                            Actions.RunPowerShellScript("Apo-On.ps1", "-AllSlots");
                    } });

            // Skipped when not installed or when no path came back, because there is then no
            // folder to look in; a missing driver already has its own Fail entry.
            if (installed && !string.IsNullOrEmpty(dll))
            {
                // Companion files. The model MUST sit beside the driver or it passes audio through
                // UNCHANGED — it loads, it looks installed, and it suppresses nothing.
                string dir = Path.GetDirectoryName(dll);
                CheckCompanionFile(r, dir, "DeepFilterNet3_ll_onnx.tar.gz",
                    "The noise-cancellation model",
                    "Without it the driver loads but passes audio through untouched — it looks " +
                    "installed and does nothing. audiodg cannot read the model from anywhere else, " +
                    "so it must sit beside the driver.");
                CheckCompanionFile(r, dir, "vcruntime140.dll",
                    "A required system library (VCRUNTIME140.dll)",
                    "df.dll depends on it and it is NOT part of Windows. If it is missing the driver " +
                    "fails to load on a clean PC.");
            }

            // GetDirectoryName strips the file name, so the folder tested is C:\ProgramData\MuteX.
            // Only the folder's existence is checked, not the log file itself.
            string logDir = Path.GetDirectoryName("C:\\ProgramData\\MuteX\\MuteX.log");
            if (!Directory.Exists(logDir))
                r.Add(new CheckResult { Level = CheckLevel.Warn,
                    Title = "Diagnostic log folder is missing",
                    Detail = "Without " + logDir + " the driver cannot write any diagnostics — and " +
                             "\"no log\" then looks identical to \"the driver never loaded\", which has " +
                             "caused real misdiagnosis before. Reinstalling recreates it with the " +
                             "right permissions." });

            // ---- microphones ----------------------------------------------
            var active = devices.Where(d => d.IsActive).ToList();
            // Zero active devices is a Fail, while more than one is only Info. Any Info entry
            // still prevents the closing all-clear summary.
            if (active.Count == 0)
                r.Add(new CheckResult { Level = CheckLevel.Fail,
                    Title = "No microphone is connected",
                    Detail = "Windows reports no active capture device. Plug the headset in, then click Refresh." });
            else if (active.Count > 1)
                r.Add(new CheckResult { Level = CheckLevel.Info,
                    Title = active.Count + " microphones are connected",
                    Detail = "Windows picks one as the default, and that is the one apps normally use: " +
                             string.Join(", ", active.Select(d => d.FriendlyName)) + ". If suppression " +
                             "seems to apply to the wrong microphone, this is usually why." });

            // Each active device can add several entries: at most one registration entry, plus
            // independent switched-off and sample-rate entries. Each Fix lambda captures the
            // current d, so its button targets that device's EndpointId.
            foreach (var d in active)
            {
                // AnyRegistered is tested first, so a device that is neither partly nor fully
                // registered reports only the not-set-up message. EverRegistered decides which
                // explanation is shown.
                if (!d.AnyRegistered)
                    r.Add(new CheckResult { Level = CheckLevel.Fail,
                        Title = "\"" + d.FriendlyName + "\" is not set up for noise cancellation",
                        Detail = d.EverRegistered
                            ? "This microphone was set up before but is not now. That normally means it " +
                              "was plugged into a different USB port — Windows treats that as a brand-new " +
                              "device with no settings."
                            : "This microphone has never been set up.",
                        FixLabel = "Set up this microphone",
                        Fix = () => Actions.RunPowerShellScript("Apo-On.ps1",
                            "-AllSlots -Endpoint " + d.EndpointId) });
                else if (!d.FullyRegistered)
                    r.Add(new CheckResult { Level = CheckLevel.Fail,
                        Title = "\"" + d.FriendlyName + "\" is only partly set up",
                        Detail = "Some apps will be missed — in particular Chrome, Edge, WhatsApp and " +
                                 "anything built on them, which are exactly the apps most agents use. " +
                                 "This repairs itself automatically, but you can force it now.",
                        FixLabel = "Repair now",
                        Fix = () => Actions.RunPowerShellScript("Apo-On.ps1",
                            "-AllSlots -Endpoint " + d.EndpointId) });

                // Checked separately: a set-up microphone can still have suppression switched off.
                if (d.AnyRegistered && d.DisableSysFx)
                    r.Add(new CheckResult { Level = CheckLevel.Warn,
                        Title = "Suppression is switched off for \"" + d.FriendlyName + "\"",
                        Detail = "Windows also sets this by itself after an audio error, and it stays set " +
                                 "— so a working installation can look broken for this reason alone.",
                        FixLabel = "Switch on",
                        Fix = () => Actions.RunPowerShellScript("Apo-On.ps1", "-AllSlots") });

                // A SampleRate of 0 or less is treated as unknown and adds no entry, so only a
                // known wrong rate, such as 44100, is reported.
                if (!d.RateOk && d.SampleRate > 0)
                    r.Add(new CheckResult { Level = CheckLevel.Fail,
                        Title = "\"" + d.FriendlyName + "\" is running at " + d.SampleRate + " Hz",
                        Detail = "Noise cancellation only works at 48000 Hz. At any other rate the driver " +
                                 "refuses the audio format outright, and apps may fail to open the " +
                                 "microphone at all rather than simply losing suppression. Fix it in " +
                                 "Windows: Sound settings → this microphone → Properties → Advanced → " +
                                 "choose a 48000 Hz format." });
            }

            // ---- is it ACTUALLY working? ----------------------------------
            bool modelLoaded;
            long under, over;
            // under and over are read even when no device is usable, so the dropped-block warning
            // below can appear on its own.
            Status.GetRecentModelState(out modelLoaded, out under, out over);
            // The activity result is added only when some microphone could actually send audio
            // through the driver: fully registered and not switched off. Otherwise it is left out.
            bool anyUsable = active.Any(d => d.FullyRegistered && !d.DisableSysFx);
            if (anyUsable)
            {
                r.Add(!modelLoaded
                    ? new CheckResult { Level = CheckLevel.Info,
                        Title = "No recent activity from the driver",
                        Detail = "Expected if no app has used the microphone since the last restart. " +
                                 "Use \"Test My Microphone\" to confirm it works." }
                    : new CheckResult { Level = CheckLevel.Ok,
                        Title = "Noise cancellation has run recently",
                        Detail = "The driver loaded its model and processed audio. " +
                                 "This is the difference between \"set up correctly\" and \"actually " +
                                 "working\" — they are not the same thing." });
            }
            // Each counter is compared on its own: 21 under and 0 over gives a warning, while 20
            // and 20 does not.
            if (under > 20 || over > 20)
                r.Add(new CheckResult { Level = CheckLevel.Warn,
                    Title = "This computer is struggling to keep up",
                    Detail = "Dropped audio blocks: " + under + " under / " + over + " over. This is " +
                             "heard as speech breaking up. Usually means several apps are using the " +
                             "microphone at once, or the machine is heavily loaded." });

            // ---- licence ---------------------------------------------------
            if (bundle != null)
            {
                // An unusable bundle reports its own Detail and skips the expiry check. A usable
                // bundle with no expiry date adds nothing.
                if (!bundle.Usable)
                    r.Add(new CheckResult { Level = CheckLevel.Fail, Title = "Licence problem",
                        Detail = bundle.Detail });
                else if (bundle.ExpiresUtc.HasValue)
                {
                    // The cast truncates toward zero. With 7.9 days left, days is 7 and the entry
                    // is a Warn; 30.6 gives 30 and an Info; 31.2 gives 31 and no entry.
                    int days = (int)(bundle.ExpiresUtc.Value - System.DateTime.UtcNow).TotalDays;
                    if (days <= 30)
                        r.Add(new CheckResult { Level = days <= 7 ? CheckLevel.Warn : CheckLevel.Info,
                            Title = "Licence expires in " + days + " day(s)",
                            Detail = "On " + bundle.ExpiresUtc.Value.ToLocalTime().ToString("d MMM yyyy") +
                                     ". Noise cancellation switches off when it lapses. Contact your " +
                                     "supplier to renew." });
                }
            }

            // r is never empty here because the installation check always adds an entry, so All
            // cannot pass on an empty list. The summary goes to index 0 so it heads the list.
            if (r.All(c => c.Level == CheckLevel.Ok))
                r.Insert(0, new CheckResult { Level = CheckLevel.Ok,
                    Title = "Everything looks correct",
                    Detail = "No problems found on this computer." });
        }

        private static void CheckCompanionFile(List<CheckResult> r, string dir, string file,
                                               string what, string why)
        {
            // A null folder falls through to the Fail entry, and its expected path then shows ? in
            // place of the folder.
            if (dir != null && File.Exists(Path.Combine(dir, file))) return;
            r.Add(new CheckResult { Level = CheckLevel.Fail,
                Title = what + " is missing",
                Detail = why + "  (expected: " + Path.Combine(dir ?? "?", file) + ")",
                FixLabel = "Reinstall",
                Fix = () =>
                {
                    // This is the same two-step reinstall as the installation check: Apo-On runs
                    // only after the installer exits with 0.
                    if (Actions.RunPowerShellScript("Install-MuteX.ps1", "", true) == 0)
                        Actions.RunPowerShellScript("Apo-On.ps1", "-AllSlots");
                } });
        }
    }
}
