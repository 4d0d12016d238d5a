/*
 * Builds the list of findings shown by the troubleshooting centre. RunAll wraps RunAllCore, which
 * appends findings to one shared list in a fixed order: driver, companion files, log folder,
 * microphones, recent engine activity, stand-aside events from the engine log (through Explain),
 * processor load, power plan and licence. A finding may carry a Fix delegate that runs an install
 * or setup PowerShell script, or powercfg through RunHidden, when invoked. When every finding is
 * Ok, a summary line is put at the front.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace MuteXControlPanel
{
  // The troubleshooting centre: each check reads something that is actually
  // there, and a finding can carry its own fix.
  public sealed class CheckResult
  {
    /// <summary>
    /// Severity of the finding. The final "Everything looks correct" line depends on it, because
    /// any non-Ok level suppresses that line.
    /// </summary>
    public CheckLevel Level;
    public string Title = "";
    public string Detail = "";
    /// <summary>
    /// Button text for the fix. Every finding built here sets FixLabel and Fix together or leaves
    /// both null.
    /// </summary>
    public string FixLabel;
    /// <summary>
    /// The repair to run when the user asks for it. Building a finding never invokes it.
    /// </summary>
    public Action Fix;
  }

  /// <summary>
  /// Stateless. Each RunAll call rebuilds its findings from the registry, the file system, the
  /// engine log and the inputs passed in.
  /// </summary>
  public static class Troubleshoot
  {
    /// <summary>
    /// Compared case-insensitively, after trimming, against the ActivePowerScheme registry value in
    /// PowerSaverActive.
    /// </summary>
    const string PowerSaverScheme = "a1841308-3541-4fab-bc81-f71556f20b4a";
    /// <summary>
    /// Passed to "powercfg /setactive" by the Power saver finding's fix.
    /// </summary>
    const string BalancedScheme = "381b4222-f694-41f0-9685-ff5bb260df2e";

    // Run everything. A failure to run the checks is reported as one more line,
    // never as silence.
    public static List<CheckResult> RunAll(SeatBundle bundle, List<DeviceRecord> devices)
    {
      // The list is created here and passed into RunAllCore, so findings added before an exception
      // are kept and the warning is appended after them.
      var r = new List<CheckResult>();
      try { RunAllCore(r, bundle, devices); }
      catch (Exception ex)
      {
        r.Add(new CheckResult { Level = CheckLevel.Warn,
          Title = "Some checks could not run",
          Detail = ex.Message });
      }
      return r;
    }

    /// <summary>
    /// Findings are appended in the order the user sees them. Later steps read earlier results: the
    /// final step inspects the whole list.
    /// </summary>
    static void RunAllCore(List<CheckResult> r, SeatBundle bundle, List<DeviceRecord> devices)
    {
      // Receives a string from Status.ApoComInstalled. It is shown as the Detail of the installed
      // finding and, when non-empty, treated as a file path whose folder must hold the companion
      // files.
      string apo;

      // The driver itself.
      var driver = Status.ApoComInstalled(out apo);
      // Exactly one driver finding is always added, so the list is never empty when the last step
      // checks it. The fix runs Install-MuteX.ps1 and only on exit code 0 follows with Apo-On.ps1
      // -AllSlots.
      r.Add(driver
        ? new CheckResult { Level = CheckLevel.Ok, Title = "Noise cancellation is installed",
            Detail = apo }
        : new CheckResult { Level = CheckLevel.Fail, Title = "Noise cancellation is NOT installed",
            Detail = "The audio driver is not registered on this computer. Nothing will be suppressed until it is installed.",
            FixLabel = "Install now", Fix = () =>
              { if (Actions.RunPowerShellScript("Install-MuteX.ps1", "", true) == 0)
                  Actions.RunPowerShellScript("Apo-On.ps1", "-AllSlots", false); } });

      // Every file the engine needs sits next to the driver, so the whole set is
      // checked - the model, and the runtime it is linked against.
      if (driver && !string.IsNullOrEmpty(apo))
      {
        // GetDirectoryName can return null, for example for a root path. CheckCompanionFile then
        // reports the file as missing with "?" as its folder.
        var apoDir = Path.GetDirectoryName(apo);
        CheckCompanionFile(r, apoDir, "DeepFilterNet3_ll_onnx.tar.gz", "The noise-cancellation model",
          "Without it the driver loads but passes audio through untouched — it looks installed and does nothing. audiodg cannot read the model from anywhere else, so it must sit beside the driver.");
        CheckCompanionFile(r, apoDir, "vcruntime140.dll", "A required system library (VCRUNTIME140.dll)",
          "df.dll depends on it and it is NOT part of Windows. If it is missing the driver fails to load on a clean PC.");
      }

      // Without the log folder the driver cannot write diagnostics, and "no log"
      // then looks the same as "the driver never loaded".
      var logDir = Path.GetDirectoryName(@"C:\ProgramData\MuteX\MuteX.log");
      // Only checks that the folder exists. Its permissions are not examined.
      if (!Directory.Exists(logDir))
        r.Add(new CheckResult { Level = CheckLevel.Warn,
          Title = "Diagnostic log folder is missing",
          Detail = "Without " + logDir + " the driver cannot write any diagnostics — and \"no log\" then looks identical to \"the driver never loaded\", which has caused real misdiagnosis before. Reinstalling recreates it with the right permissions." });

      // Microphones.
      var active = devices.Where(d => d.IsActive).ToList();
      // Zero active devices gives Fail and more than one gives Info. Exactly one device adds
      // nothing here.
      if (active.Count == 0)
        r.Add(new CheckResult { Level = CheckLevel.Fail, Title = "No microphone is connected",
          Detail = "Windows reports no active capture device. Plug the headset in, then click Refresh." });
      else if (active.Count > 1)
        r.Add(new CheckResult { Level = CheckLevel.Info, Title = active.Count + " microphones are connected",
          Detail = "Windows picks one as the default, and that is the one apps normally use: " +
            string.Join(", ", active.Select(d => d.FriendlyName)) +
            ". If suppression seems to apply to the wrong microphone, this is usually why." });

      // Each active device is checked on its own. "Not set up" and "partly set up" exclude each
      // other, but the sample-rate check runs whatever the registration state is.
      foreach (var d in active)
      {
        if (!d.AnyRegistered)
        {
          // EverRegistered only changes the Detail text. The fix passes -Endpoint with this
          // device's id, so it targets only this microphone.
          r.Add(new CheckResult { Level = CheckLevel.Fail, Title = "\"" + d.FriendlyName + "\" is not set up for noise cancellation",
            Detail = d.EverRegistered
              ? "This microphone was set up before but is not now. That normally means it was plugged into a different USB port — Windows treats that as a brand-new device with no settings."
              : "This microphone has never been set up.",
            FixLabel = "Set up this microphone", Fix = () =>
              Actions.RunPowerShellScript("Apo-On.ps1", "-AllSlots -Endpoint " + d.EndpointId, false) });
        }
        else if (!d.FullyRegistered)
        {
          // Only some slots point at the driver - what a re-plug leaves behind.
          r.Add(new CheckResult { Level = CheckLevel.Fail,
            Title = "\"" + d.FriendlyName + "\" is not set up the way this PC needs",
            Detail = "Noise cancellation is in effect slot(s) " + SlotPolicy.Have(d.Slot5, d.Slot6, d.Slot7) +
              ", and this PC uses " + SlotPolicy.Describe() + ". Apps can be missed, or the microphone may not open. This repairs itself automatically, but you can force it now.",
            FixLabel = "Repair now", Fix = () =>
              Actions.RunPowerShellScript("Apo-On.ps1", "-AllSlots -Endpoint " + d.EndpointId, false) });
        }

        // Checked only for registered devices. Unlike the setup fixes, this fix runs Apo-On.ps1
        // with no -Endpoint argument.
        if (d.AnyRegistered && d.DisableSysFx)
          r.Add(new CheckResult { Level = CheckLevel.Warn,
            Title = "Suppression is switched off for \"" + d.FriendlyName + "\"",
            Detail = "Windows also sets this by itself after an audio error, and it stays set — so a working installation can look broken for this reason alone.",
            FixLabel = "Switch on", Fix = () =>
              Actions.RunPowerShellScript("Apo-On.ps1", "-AllSlots", false) });

        // A SampleRate of 0 or less skips the finding. For example, RateOk false at 16000 gives
        // "is running at 16000 Hz", while RateOk false at 0 adds nothing.
        if (!d.RateOk && d.SampleRate > 0)
          r.Add(new CheckResult { Level = CheckLevel.Fail,
            Title = "\"" + d.FriendlyName + "\" is running at " + d.SampleRate + " Hz",
            Detail = "Noise cancellation works at 48000 Hz. At this rate the voice goes " +
              "out untouched: calls work, and the noise stays in. Fix it in Windows: " +
              "Sound settings → this microphone → Properties → Advanced → choose a 48000 Hz " +
              "format. A Bluetooth headset in a call runs at 16000 Hz and offers no other " +
              "choice: use a USB or wired headset with this version." });
      }

      // The engine's own verdict, read from its log.
      Status.GetRecentModelState(out bool seen, out long under, out long over);

      // The engine connects only when an app opens audio, so no recent activity
      // is not automatically wrong.
      var anyProcessed = active.Any(d => d.FullyRegistered && !d.DisableSysFx);
      // Without at least one active device that is fully registered and has SysFx enabled, no
      // activity line is added at all. Seen false is only Info, because the engine connects on
      // demand.
      if (anyProcessed)
        r.Add(!seen
          ? new CheckResult { Level = CheckLevel.Info, Title = "No recent activity from the driver",
              Detail = "Expected if no app has used the microphone since the last restart. Use \"Test My Microphone\" to confirm it works." }
          : new CheckResult { Level = CheckLevel.Ok, Title = "Noise cancellation has run recently",
              Detail = "The driver loaded its model and processed audio. This is the difference between \"set up correctly\" and \"actually working\" — they are not the same thing." });

      // Either counter above 20 triggers the warning. For example, 21 under and 0 over warns, but
      // 20 under and 20 over does not.
      if (under > 20 || over > 20)
        r.Add(new CheckResult { Level = CheckLevel.Warn, Title = "This computer is struggling to keep up",
          Detail = "Dropped audio blocks: " + under + " under / " + over + " over. This is heard as speech breaking up. Usually means several apps are using the microphone at once, or the machine is heavily loaded." });

      // The engine's stand-aside events, each explained. A sample-rate event is
      // left out when a connected microphone already shows the rate problem above.
      var verdict = EngineVerdict.Read(@"C:\ProgramData\MuteX\MuteX.log", DateTime.Now);
      // Repeats the per-device rate condition, so a logged sample-rate event is dropped only when
      // a live device already produced the rate finding.
      bool rateShown = active.Any(d => !d.RateOk && d.SampleRate > 0);
      foreach (var i in verdict.Issues)
      {
        if (i.Reason == StandAside.SampleRate && rateShown) continue;
        // Explain returns null for reasons it has no text for, and those events are skipped.
        var f = Explain(i);
        if (f != null) r.Add(f);
      }

      // The light-engine note and the near-limit warning both require that no CpuCap event was
      // listed, and at most one of them is added. The warning is reached only when LightEngine is
      // false. With BudgetMs 10, an AvgMs of 7.5 meets 0.75 × 10 and warns, while 7.4 does not. A
      // FullModelMs of 0 or less selects the sentence without a measured figure.
      if (verdict.LightEngine && !verdict.Issues.Any(i => i.Reason == StandAside.CpuCap))
        r.Add(new CheckResult { Level = CheckLevel.Info,
          Title = "Noise removal is running on the light engine",
          Detail = (verdict.FullModelMs > 0
            ? string.Format(CultureInfo.InvariantCulture,
                "The full noise model needs {0:0.0} ms for every 10 ms of audio on this computer, more than it can spare, ",
                verdict.FullModelMs)
            : "This computer cannot run the full noise model in time, ")
            + "so MuteX uses its light engine, which needs a fraction of the " +
            "processor. Background noise is still removed. A computer with an Intel " +
            "Core i5 4th generation or newer runs the full model." });
      // Sitting near the model's own budget is worth saying, unless the light
      // engine already explains it.
      else if (verdict.BudgetMs > 0 && verdict.AvgMs >= 0.75 * verdict.BudgetMs
          && !verdict.Issues.Any(i => i.Reason == StandAside.CpuCap))
        r.Add(new CheckResult { Level = CheckLevel.Warn,
          Title = "This computer is close to its limit",
          Detail = string.Format(CultureInfo.InvariantCulture,
            "The noise model needs {0:0.0} ms for every {1:0.0} ms of audio here (last measured at {2:HH:mm}). " +
            "A little more load and it stands aside to keep the call clean. " +
            "Close heavy apps and use the Balanced power plan.",
            verdict.AvgMs, verdict.BudgetMs, verdict.PumpWhen) });

      // Power saver caps the processor enough to make the model miss its deadline.
      if (PowerSaverActive())
        r.Add(new CheckResult { Level = CheckLevel.Warn,
          Title = "Windows is on the Power saver plan",
          Detail = "Power saver slows the processor so far that the noise model cannot " +
            "keep up, so it keeps standing aside. On one desk it held noise cancellation " +
            "off 91% of the time. Balanced fixes it.",
          FixLabel = "Switch to Balanced", Fix = () =>
            RunHidden("powercfg.exe", "/setactive " + BalancedScheme) });

      // Licence.
      if (bundle != null)
      {
        // A null bundle skips the licence checks entirely. An unusable bundle reports its own
        // Detail text, and the expiry is then not examined.
        if (!bundle.Usable)
          r.Add(new CheckResult { Level = CheckLevel.Fail, Title = "Licence problem", Detail = bundle.Detail });
        else if (bundle.ExpiresUtc.HasValue)
        {
          // The cast truncates toward zero. For example, 7.9 days left becomes 7 and gives Warn,
          // and 8.2 becomes 8 and gives Info. A date already past gives zero or a negative count,
          // which is also Warn.
          var days = (int)(bundle.ExpiresUtc.Value - DateTime.UtcNow).TotalDays;
          // Nothing is reported more than 30 days ahead. Days 8–30 are Info and 7 or fewer are
          // Warn.
          if (days <= 30)
            r.Add(new CheckResult { Level = days <= 7 ? CheckLevel.Warn : CheckLevel.Info,
              Title = "Licence expires in " + days + " day(s)",
              Detail = "On " + bundle.ExpiresUtc.Value.ToLocalTime().ToString("d MMM yyyy") +
                        ". Noise cancellation switches off when it lapses. Contact your supplier to renew." });
        }
      }

      // Any Info, Warn or Fail entry, such as several microphones being connected, prevents the
      // summary line. When it is added, it goes first.
      if (r.All(c => c.Level == CheckLevel.Ok))
        r.Insert(0, new CheckResult { Level = CheckLevel.Ok, Title = "Everything looks correct",
          Detail = "No problems found on this computer." });
    }

    // Turn one stand-aside event from the engine's log into a check, or null
    // when the reason has no explanation.
    internal static CheckResult Explain(EngineIssue i)
    {
      // Any date other than today gets " yesterday", however many days back it is. For example, an
      // event at 09:15 two days ago reads "09:15 yesterday".
      var at = i.When.ToString("HH:mm", CultureInfo.InvariantCulture) +
        (i.When.Date == DateTime.Today ? "" : " yesterday");
      // The same install-then-enable sequence as the driver fix: Apo-On.ps1 runs only when
      // Install-MuteX.ps1 returns 0. Only LoadFailed and NoEngine attach it.
      var reinstall = new Action(() =>
        { if (Actions.RunPowerShellScript("Install-MuteX.ps1", "", true) == 0)
            Actions.RunPowerShellScript("Apo-On.ps1", "-AllSlots", false); });

      // Each known reason maps to a fixed level and text. Only some cases offer a fix; for
      // example, Blocked tells the user to ask IT instead.
      switch (i.Reason)
      {
        case StandAside.Blocked:
          return new CheckResult { Level = CheckLevel.Fail,
            Title = "Windows security is blocking noise cancellation",
            Detail = "At " + at + " Smart App Control or Device Guard on this computer refused the noise engine, so the voice goes out untouched. Ask IT to allow the publisher in this computer's code-integrity policy, and send the support log from the Support page." };
        case StandAside.LoadFailed:
          return new CheckResult { Level = CheckLevel.Fail,
            Title = "The noise engine could not load",
            Detail = "At " + at + " Windows could not load it, so the voice goes out untouched. Reinstalling puts every file back. The engine said: " + i.Line,
            FixLabel = "Reinstall", Fix = reinstall };
        case StandAside.SampleRate:
          return new CheckResult { Level = CheckLevel.Fail,
            Title = "The microphone used at " + at + " runs at " + i.SampleRate + " Hz",
            Detail = "Noise cancellation works at 48000 Hz, so that call went out untouched. Sound settings → the microphone → Properties → Advanced → choose a 48000 Hz format. A Bluetooth headset in a call runs at 16000 Hz: use a USB or wired headset with this version." };
        case StandAside.Converter:
          return new CheckResult { Level = CheckLevel.Fail,
            Title = "The microphone used at " + at + " is at a rate this version cannot convert",
            Detail = "So that call went out untouched. Choose a 48000 Hz format in Sound settings → the microphone → Properties → Advanced." };
        // The measured sentence is used only when both Ms and CapMs are positive. Otherwise a
        // generic "fell behind" sentence is used.
        case StandAside.CpuCap:
          return new CheckResult { Level = CheckLevel.Warn,
            Title = "This computer was too busy to clean the audio in time",
            Detail = (i.Ms > 0 && i.CapMs > 0
              ? string.Format(CultureInfo.InvariantCulture,
                  "At {0} the noise model needed {1:0.0} ms for every 10 ms of audio, over its {2:0.0} ms limit, ",
                  at, i.Ms, i.CapMs)
              : "At " + at + " the noise model fell behind, ") +
              "so it stood aside and let the voice through untouched. It tries again " +
              "by itself every 30 seconds. Close heavy apps, plug in the charger and " +
              "use the Balanced power plan." };
        case StandAside.Underflow:
          return new CheckResult { Level = CheckLevel.Warn,
            Title = "This computer could not keep up with the call at " + at,
            Detail = "The noise model missed its deadline on every buffer, so for that call the voice went out untouched. Close heavy apps, plug in the charger and use the Balanced power plan." };
        case StandAside.Breaker:
          return new CheckResult { Level = CheckLevel.Warn,
            Title = "Noise cancellation paused itself on this microphone",
            Detail = "At " + at + " apps opened and closed the microphone several times without any audio, so the engine passed the voice through to keep calls working. It tries again by itself 10 minutes later. If it keeps happening, restart the computer and send the support log." };
        case StandAside.VoiceWatchdog:
          return new CheckResult { Level = CheckLevel.Warn,
            Title = "Noise cancellation stood aside to protect a call at " + at,
            Detail = "The microphone was carrying sound and the cleaned audio was silent, so for that call the voice went out untouched. Restart the app that was using the microphone; if it happens again, send the support log." };
        case StandAside.NoEngine:
          return new CheckResult { Level = CheckLevel.Fail,
            Title = "The noise engine did not start at " + at,
            Detail = "So that call went out untouched. Reinstalling puts every file back. The engine said: " + i.Line,
            FixLabel = "Reinstall", Fix = reinstall };
        case StandAside.StereoClient:
          return new CheckResult { Level = CheckLevel.Info,
            Title = "An app opened the microphone in stereo at " + at,
            Detail = "That app's audio went out untouched. In its audio settings, choose the headset microphone itself rather than a stereo or \"default\" device." };
        case StandAside.LicenceGate:
          return new CheckResult { Level = CheckLevel.Fail,
            Title = "The licence check has noise cancellation paused",
            Detail = "Since " + at + " the model runs and removes nothing. The Licence page says why." };
        case StandAside.SliderOff:
          return new CheckResult { Level = CheckLevel.Info,
            Title = "Noise cancellation is set to 0%",
            Detail = "Since " + at + " the slider has been at 0%, so the model runs and removes nothing. Move it up on the Home page." };
        // Reasons without an entry here produce no finding. RunAllCore drops the null.
        default:
          return null;
      }
    }

    // True when the active power scheme in the registry is Power saver.
    static bool PowerSaverActive()
    {
      // Any exception while reading the registry is treated as "not on Power saver", so the check
      // never stops the run.
      try
      {
        using (var k = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Power\User\PowerSchemes"))
        {
          // A missing key makes k null. A missing value, or one that is not a string, gives null,
          // and both cases return false.
          var active = k?.GetValue("ActivePowerScheme") as string;
          return active != null && active.Trim().Equals(PowerSaverScheme,
            StringComparison.OrdinalIgnoreCase);
        }
      }
      catch { return false; }
    }

    /// <summary>
    /// Starts the program with no window and waits up to 15 seconds. The exit code is not read. A
    /// null process from Process.Start skips the wait.
    /// </summary>
    static void RunHidden(string exe, string args)
    {
      var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
      using (var p = Process.Start(psi)) p?.WaitForExit(15000);
    }

    // One check per companion file, so a wrong directory or a lost file says WHICH
    // one is gone rather than a single "files missing".
    static void CheckCompanionFile(List<CheckResult> r, string dir, string file, string what, string why)
    {
      // A null folder counts as missing. The reported path then uses "?" in place of the folder,
      // and a reinstall is offered.
      if (dir != null && File.Exists(Path.Combine(dir, file))) return;
      r.Add(new CheckResult { Level = CheckLevel.Fail, Title = what + " is missing",
        Detail = why + "  (expected: " + Path.Combine(dir ?? "?", file) + ")",
        FixLabel = "Reinstall", Fix = () =>
          { if (Actions.RunPowerShellScript("Install-MuteX.ps1", "", true) == 0)
              Actions.RunPowerShellScript("Apo-On.ps1", "-AllSlots", false); } });
    }
  }
}
