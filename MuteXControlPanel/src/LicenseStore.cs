using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace MuteXControlPanel
{
    /// <summary>What we currently know about this machine's licence.</summary>
    internal sealed class LicenseRecord
    {
        public string    LicenseKey   = "";
        public string    CompanyName  = "";   // advisory, from the server
        public string    ExpiryDate   = "";   // advisory, yyyy-mm-dd, from the server
        public string    LastStatus   = "";   // last confirmed status
        public DateTime? LastGoodCheckUtc;    // last authoritative server response
        public DateTime? ActivatedUtc;

        public bool IsActivated { get { return !string.IsNullOrEmpty(LicenseKey); } }

        public DateTime? ExpiryUtc
        {
            get
            {
                DateTime d;
                // Empty or malformed dates become null, which means no expiry check. The parsed
                // date is midnight UTC.
                if (DateTime.TryParseExact(ExpiryDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d))
                    return d;
                return null;
            }
        }
    }

    /// <summary>
    /// Persists the licence file. Never trusted blindly on read: a corrupt or missing file
    /// simply means "not activated".
    /// </summary>
    internal static class LicenseStore
    {
        public const string Path = @"C:\ProgramData\MuteX\license.dat";

        public static LicenseRecord Load()
        {
            var rec = new LicenseRecord();
            try
            {
                if (!File.Exists(Path)) return rec;
                string boundTo = null;
                foreach (string line in File.ReadAllLines(Path))
                {
                    int i = line.IndexOf(':');
                    // Lines with no key before the colon are skipped. Values are split at the
                    // first colon, so colons inside ISO timestamps are kept.
                    if (i <= 0) continue;
                    string k = line.Substring(0, i).Trim();
                    string v = line.Substring(i + 1).Trim();
                    switch (k)
                    {
                        case "LicenseKey":    rec.LicenseKey = v; break;
                        // A file without a MachineId line leaves boundTo null. That never equals
                        // the machine ID, so the file loads as unlicensed.
                        case "MachineId":     boundTo = v; break;
                        case "CompanyName":   rec.CompanyName = v; break;
                        case "ExpiryDate":    rec.ExpiryDate = v; break;
                        case "LastStatus":    rec.LastStatus = v; break;
                        case "LastGoodCheckUtc": rec.LastGoodCheckUtc = ParseUtc(v); break;
                        case "ActivatedUtc":  rec.ActivatedUtc = ParseUtc(v); break;
                    }
                }
                // A licence activated on another machine is not ours -- treat as unlicensed.
                // This is what stops the file being copied between computers to dodge the
                // 7-day offline rule without the licence server's consent.
                if (!string.Equals(boundTo, Licensing.GetMachineId(), StringComparison.Ordinal))
                    return new LicenseRecord();
                return rec;
            }
            catch { return new LicenseRecord(); }
        }

        /// <returns>false if the file could not be written. Never throws.</returns>
        public static bool Save(LicenseRecord r)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                var lines = new List<string>();
                lines.Add("LicenseKey: " + r.LicenseKey);
                // The ID is always taken from the current machine, never from the record, so
                // saving always binds the file to this computer.
                lines.Add("MachineId: " + Licensing.GetMachineId());
                lines.Add("MachineName: " + Environment.MachineName);
                lines.Add("CompanyName: " + r.CompanyName);
                lines.Add("ExpiryDate: " + r.ExpiryDate);
                lines.Add("LastStatus: " + r.LastStatus);
                if (r.LastGoodCheckUtc.HasValue) lines.Add("LastGoodCheckUtc: " + r.LastGoodCheckUtc.Value.ToString("o"));
                if (r.ActivatedUtc.HasValue)     lines.Add("ActivatedUtc: " + r.ActivatedUtc.Value.ToString("o"));
                // If the write fails partway, the file can be left partly written, but Load treats
                // a file it cannot use as unlicensed.
                File.WriteAllText(Path, string.Join(Environment.NewLine, lines));
                return true;
            }
            catch { return false; }
        }

        public static void Clear()
        {
            try { if (File.Exists(Path)) File.Delete(Path); }
            catch { }
        }

        static DateTime? ParseUtc(string s)
        {
            DateTime d;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d))
                return d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime();
            return null;
        }

        /// <summary>Licence keys are typed by people (spaces, lowercase) -- normalise before use.</summary>
        public static string Normalise(string typed)
        {
            if (typed == null) return "";
            // Only spaces are removed. Other whitespace inside the key, such as tabs, is kept, and
            // case is folded in an invariant way.
            return typed.Trim().Replace(" ", "").ToUpperInvariant();
        }
    }
}
