using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using MuteXControlPanel;
using Xunit;

namespace MuteX.Tests
{
    /// <summary>The driver's log as the engine verdict reads it, and the findings Troubleshoot makes of a machine.</summary>
    public class TroubleshootTests : Machine
    {
        const string Clsid = "{BEF239DB-C71C-4DD7-A410-A7F710EFBEA9}";
        /// <summary>
        /// Taken once, so the log timestamps and the verdict's "last day" window share one
        /// reference time.
        /// </summary>
        static readonly DateTime Now = DateTime.Now;

        static string L(double hoursAgo, string msg)
        {
            // The timestamp is written with the invariant culture, so the test's log reads the
            // same under any locale.
            return Now.AddHours(-hoursAgo).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [pid 4] " + msg;
        }

        [Fact]
        public void TheVerdictReadsTheLastDayOfTheLog()
        {
            // The 30-hour entry falls outside the last day, and the garbled line has no timestamp,
            // so neither one may count.
            Write(EngineVerdict.LogPath,
                L(30, "stream - STAND ASIDE Breaker"),
                L(5, "Initialize - df.dll LOAD FAILED, GetLastError=126: module not found"),
                L(4.5, "Initialize - df.dll loaded OK"),
                L(4, "Initialize - df.dll LOAD FAILED, GetLastError=4551: BLOCKED BY DEVICE GUARD"),
                L(3, "stream - STAND ASIDE CpuCap ms=14.2 cap=10.0"),
                L(2.5, "stream - STAND ASIDE SampleRate rate=16000"),
                L(2, "stream - STAND ASIDE Gremlins"),
                L(1, "pump - PUMP avg_ms=6.5 budget_ms=8.0 under=15 over=2"),
                L(0.5, "pump - PUMP avg_ms=7.5 budget_ms=9.0 under=10 over=0"),
                L(0.4, "engine - LIGHT ENGINE full_ms=21.5"),
                "garbled line - STAND ASIDE Breaker");
            EngineVerdict v = EngineVerdict.Read(C(EngineVerdict.LogPath), Now);

            // The load failure before "loaded OK" is answered; the one after it stands.
            Assert.Equal(new[] { StandAside.Blocked, StandAside.CpuCap, StandAside.SampleRate, StandAside.Unknown },
                v.Issues.Select(i => i.Reason).ToArray());
            // Issues[1] is the CpuCap entry, so its ms and cap values come from "ms=14.2
            // cap=10.0".
            Assert.Equal(14.2, v.Issues[1].Ms, 3);
            Assert.Equal(10.0, v.Issues[1].CapMs, 3);
            Assert.Equal(16000, v.Issues[2].SampleRate);
            // A reason the verdict cannot name gets no explanation.
            Assert.Null(Troubleshoot.Explain(v.Issues[3]));
            // The latest PUMP line sets the average and budget, not the first one.
            Assert.Equal(7.5, v.AvgMs, 3);
            Assert.Equal(9.0, v.BudgetMs, 3);
            Assert.True(v.LightEngine && v.ModelSeen);
            Assert.Equal(21.5, v.FullModelMs, 3);

            bool seen; long under, over;
            // The counts add up across the day's PUMP lines: under 15 + 10 = 25, over 2 + 0 = 2.
            Status.GetRecentModelState(out seen, out under, out over);
            Assert.True(seen);
            Assert.Equal(25, under);
            Assert.Equal(2, over);
            PumpReading p = PumpReading.Read();
            Assert.True(p.HasInference && p.Stale);
        }

        [Fact]
        public void FindingsOnAPreparedMachine()
        {
            string dll = C(@"C:\Program Files\MuteX\df.dll");
            Write(@"C:\Program Files\MuteX\df.dll", "driver");
            Write(@"C:\Program Files\MuteX\vcruntime140.dll", "runtime");
            // The CLSID's server path is pointed at the written df.dll so the driver counts as
            // installed.
            Set(@"SOFTWARE\Classes\CLSID\" + Clsid + @"\InprocServer32", "", dll);
            string partly = Microphone("Desk Mic", 44100, true, false, false);
            string off = Microphone("Headset", 48000, true, true, true, sysFxOff: true);
            // The 44100 rate event matches the Desk Mic's own rate; the Breaker entry gives the
            // "paused itself" finding.
            Write(EngineVerdict.LogPath, L(1, "stream - STAND ASIDE SampleRate rate=44100"), L(0.5, "stream - STAND ASIDE Breaker"),
                L(0.2, "pump - PUMP avg_ms=9.5 budget_ms=10.0 under=21 over=0"));

            List<DeviceRecord> devices = DeviceRecord.ReadAll();
            DeviceRecord d = devices.Single(x => x.FriendlyName == partly);
            Assert.True(d.IsActive && d.AnyRegistered && !d.FullyRegistered);
            Assert.Equal(44100, d.SampleRate);

            // With a null seat bundle no licence finding is expected, unlike the bundle passed in
            // the next test.
            var r = Troubleshoot.RunAll(null, devices);
            Func<string, CheckResult> find = t => r.Single(c => c.Title == t);
            Assert.Equal(CheckLevel.Ok, find("Noise cancellation is installed").Level);
            // Only the driver and runtime files exist, so the model check sits right after the
            // install check and fails.
            Assert.Equal("The noise-cancellation model is missing", r[1].Title);
            Assert.Equal("Reinstall", r[1].FixLabel);
            CheckResult repair = find("\"" + partly + "\" is not set up the way this PC needs");
            Assert.Contains("in effect slot(s) 5, and this PC uses slots 5, 6 and 7.", repair.Detail);
            Assert.Equal("Repair now", repair.FixLabel);
            Assert.Equal(CheckLevel.Fail, find("\"" + partly + "\" is running at 44100 Hz").Level);
            Assert.Equal("Switch on", find("Suppression is switched off for \"" + off + "\"").FixLabel);
            Assert.Equal(CheckLevel.Warn, find("This computer is struggling to keep up").Level);
            Assert.Equal(CheckLevel.Warn, find("Noise cancellation paused itself on this microphone").Level);
            Assert.Equal(CheckLevel.Warn, find("This computer is close to its limit").Level);
            // The logged rate event repeats the microphone's own finding, so it is left out.
            Assert.DoesNotContain(r, c => c.Title.StartsWith("The microphone used at"));
        }

        [Fact]
        public void AMicrophoneThatWasSetUpBeforeIsToldApart()
        {
            // Set up before but not registered now; the other microphone has never been set up.
            var seen = new DeviceRecord { FriendlyName = "USB Headset", IsActive = true, EverRegistered = true };
            var never = new DeviceRecord { FriendlyName = "Webcam", IsActive = true };
            var r = Troubleshoot.RunAll(new SeatBundle { Detail = "The seat file lists no seats." }, new List<DeviceRecord> { seen, never });
            Assert.StartsWith("This microphone was set up before", r.Single(c => c.Title.Contains("USB Headset")).Detail);
            Assert.Equal("This microphone has never been set up.", r.Single(c => c.Title.Contains("Webcam")).Detail);
            // The device count is the only Info-level finding.
            Assert.Equal("2 microphones are connected", r.Single(c => c.Level == CheckLevel.Info).Title);
            Assert.Equal("The seat file lists no seats.", r.Single(c => c.Title == "Licence problem").Detail);

            // A device that is not active does not count as connected.
            r = Troubleshoot.RunAll(null, new List<DeviceRecord> { new DeviceRecord { FriendlyName = "Unplugged" } });
            Assert.Contains(r, c => c.Title == "No microphone is connected");
        }
    }
}
