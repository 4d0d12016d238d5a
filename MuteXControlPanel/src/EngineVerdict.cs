using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MuteXControlPanel
{
    /// <summary>Why the engine let the voice through untouched.</summary>
    internal enum StandAside
    {
        Unknown, Blocked, LoadFailed, SampleRate, Converter, CpuCap, Underflow, Breaker,
        VoiceWatchdog, NoEngine, StereoClient, LicenceGate, SliderOff,
    }

    /// <summary>One stand-aside event from the driver's log.</summary>
    internal sealed class EngineIssue
    {
        public StandAside Reason;
        public DateTime   When;
        public string     Line = "";
        public int        SampleRate;
        public double     Ms;
        public double     CapMs;
    }

    /// <summary>
    /// What the driver's log says about the engine over the last 24 hours.
    ///
    /// Every line is "yyyy-MM-dd HH:mm:ss.fff [pid N] part - message", local time. The
    /// messages read here:
    ///   df.dll loaded OK                          the engine loaded
    ///   df.dll LOAD FAILED, GetLastError=N: ...   it did not (4551: blocked by code integrity)
    ///   STAND ASIDE Reason [rate=N] [ms=X] [cap=X]  Reason is a <see cref="StandAside"/> name
    ///   PUMP avg_ms=X budget_ms=X under=N over=N  model time per block against its budget,
    ///                                             and blocks dropped since the last PUMP line
    ///   LIGHT ENGINE full_ms=X                    the full model was too slow; the light one runs
    /// </summary>
    internal sealed class EngineVerdict
    {
        public const string LogPath = @"C:\ProgramData\MuteX\MuteX.log";

        public List<EngineIssue> Issues = new List<EngineIssue>();
        public bool     LightEngine;
        public double   FullModelMs;
        public double   BudgetMs;
        public double   AvgMs;
        public DateTime PumpWhen;
        public bool     HasPump;
        /// <summary>The engine loaded or processed audio in the window.</summary>
        public bool     ModelSeen;
        public long     Under;
        public long     Over;

        /// <summary>Never throws: a missing or unreadable log reads as an empty verdict.</summary>
        public static EngineVerdict Read(string logPath, DateTime now)
        {
            var v = new EngineVerdict();
            DateTime since = now.AddHours(-24);
            try
            {
                if (!File.Exists(logPath)) return v;
                using (var fs = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var rd = new StreamReader(fs, Encoding.ASCII))
                {
                    string line;
                    while ((line = rd.ReadLine()) != null)
                    {
                        DateTime when;
                        if (!Updater.TryParseLogTime(line, out when) || when < since) continue;
                        v.Take(line, when);
                    }
                }
            }
            catch { }
            return v;
        }

        void Take(string line, DateTime when)
        {
            int dash = line.IndexOf(" - ", 23, StringComparison.Ordinal);
            if (dash < 0) return;
            string msg = line.Substring(dash + 3).Trim();

            if (msg.StartsWith("df.dll loaded OK", StringComparison.Ordinal))
            {
                ModelSeen = true;
                // A load after a failure answers it.
                Issues.RemoveAll(i => i.Reason == StandAside.Blocked || i.Reason == StandAside.LoadFailed);
            }
            else if (msg.StartsWith("df.dll LOAD FAILED", StringComparison.Ordinal))
                Issues.Add(new EngineIssue
                {
                    Reason = msg.IndexOf("GetLastError=4551", StringComparison.Ordinal) >= 0 ? StandAside.Blocked : StandAside.LoadFailed,
                    When = when, Line = msg,
                });
            else if (msg.StartsWith("STAND ASIDE ", StringComparison.Ordinal))
            {
                string[] w = msg.Substring(12).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                StandAside reason;
                if (w.Length == 0 || !Enum.TryParse(w[0], true, out reason) || !Enum.IsDefined(typeof(StandAside), reason))
                    reason = StandAside.Unknown;
                Issues.Add(new EngineIssue
                {
                    Reason = reason, When = when, Line = msg,
                    SampleRate = (int)Number(msg, "rate"), Ms = Number(msg, "ms"), CapMs = Number(msg, "cap"),
                });
            }
            else if (msg.StartsWith("PUMP ", StringComparison.Ordinal))
            {
                ModelSeen = HasPump = true;
                PumpWhen = when;
                AvgMs    = Number(msg, "avg_ms");
                BudgetMs = Number(msg, "budget_ms");
                Under   += (long)Number(msg, "under");
                Over    += (long)Number(msg, "over");
            }
            else if (msg.StartsWith("LIGHT ENGINE", StringComparison.Ordinal))
            {
                LightEngine = true;
                FullModelMs = Number(msg, "full_ms");
            }
        }

        /// <summary>The number after " name=" in a message, or 0.</summary>
        static double Number(string msg, string name)
        {
            int i = msg.IndexOf(" " + name + "=", StringComparison.Ordinal);
            if (i < 0) return 0;
            i += name.Length + 2;
            int end = msg.IndexOf(' ', i);
            double d;
            return double.TryParse(end < 0 ? msg.Substring(i) : msg.Substring(i, end - i),
                NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }
    }
}
