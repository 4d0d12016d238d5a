using System;

namespace MuteXControlPanel
{
    internal enum LicenseVerdict
    {
        /// <summary>Never activated on this machine -- the product is unlicensed. Noise suppression must not run.</summary>
        NeedsActivation,
        /// <summary>Activated and still valid</summary>
        Active,
        /// <summary>Licence is definitively no longer valid</summary>
        Refused,
        /// <summary>No server answer recently -- running on the licence we last successfully checked</summary>
        GraceRunning,
        /// <summary>Grace period has elapsed without a successful check</summary>
        GraceExpired,
    }

    internal sealed class LicenseDecision
    {
        public LicenseVerdict Verdict;
        public bool   SuppressionAllowed;   // may MuteX actually be used?
        public int    GraceDaysLeft;        // valid while Verdict == GraceRunning
        public bool   ShowWarning;          // grace is running out -- prompt the user
        public string Headline = "";
        public string Detail   = "";
    }

    /// <summary>
    /// Pure decision logic for the licence system -- no network, no disk, no clock beyond the
    /// one the caller passes in. This is what lets launch-time and background checks behave
    /// identically and lets us test offline behaviour deterministically.
    /// </summary>
    internal static class LicensePolicy
    {
        /// <summary>Days a machine may run without being able to check in before licensing stops.</summary>
        public const int GraceDays = 7;

        /// <summary>Start warning the user when this many days of grace remain.</summary>
        public const int WarnBelowDays = 3;

        /// <summary>
        /// The order of checks matters. A stored refusal wins over the expiry date, and the expiry
        /// date wins over how old the last check is. A key that was activated but never checked
        /// gets full grace, and only if it has not expired.
        /// </summary>
        public static LicenseDecision Decide(bool activated, string lastStatus, DateTime? lastGoodCheckUtc, DateTime? expiryUtc, DateTime nowUtc)
        {
            var d = new LicenseDecision();

            // No licence key has ever been entered on this machine, so the product stays
            // unlicensed and noise suppression is NOT running.
            if (!activated)
            {
                d.Verdict = LicenseVerdict.NeedsActivation;
                d.SuppressionAllowed = false;
                d.Headline = "Enter your licence key";
                d.Detail   = "MuteX needs to be activated on this computer before it can remove noise.";
                return d;
            }

            // The last successful check said the licence is NOT valid -> stop, whatever the date says.
            if (LicenseStatus.IsAuthoritative(lastStatus) && lastStatus != LicenseStatus.Active)
            {
                d.Verdict = LicenseVerdict.Refused;
                d.SuppressionAllowed = false;
                switch (lastStatus)
                {
                    case LicenseStatus.Expired:
                        d.Headline = "Your licence has expired";
                        d.Detail   = "Noise suppression has stopped. Your microphone still works normally. Renew the licence to turn suppression back on.";
                        break;
                    case LicenseStatus.MachineMismatch:
                        d.Headline = "This licence is in use on another computer";
                        d.Detail   = "Each licence covers one machine. Ask your administrator to move it, or use a different key. Your microphone still works normally.";
                        break;
                    case LicenseStatus.Revoked:
                        d.Headline = "This licence has been withdrawn";
                        d.Detail   = "Contact your administrator. Your microphone still works normally.";
                        break;
                    case LicenseStatus.Cancelled:
                        d.Headline = "This subscription was cancelled";
                        d.Detail   = "Renew to turn noise suppression back on. Your microphone still works normally.";
                        break;
                    case LicenseStatus.NotFound:
                        d.Headline = "This licence key was not recognised";
                        d.Detail   = "Check the key with your administrator. Your microphone still works normally.";
                        break;
                    default:
                        d.Headline = "This licence is not active";
                        d.Detail   = "Ask your administrator to activate it. Your microphone still works normally.";
                        break;
                }
                return d;
            }

            // Past the expiry date we already know the answer without needing the network.
            if (expiryUtc.HasValue && nowUtc.Date > expiryUtc.Value.Date)
            {
                d.Verdict = LicenseVerdict.Refused;
                d.SuppressionAllowed = false;
                d.Headline = "Your licence has expired";
                d.Detail   = "Noise suppression has stopped. Your microphone still works normally. Renew the licence to turn suppression back on.";
                return d;
            }

            // The server has never confirmed this machine yet -- the full grace is reported.
            if (!lastGoodCheckUtc.HasValue)
            {
                d.Verdict = LicenseVerdict.GraceRunning;
                d.SuppressionAllowed = true;
                d.GraceDaysLeft = GraceDays;
                d.Headline = "Licence active";
                d.Detail   = "Waiting to confirm with the licence server.";
                return d;
            }

            // Age is clamped, not wrapped: a wall clock stepped BACKWARDS must look "now", never
            // "14 days from now".  The 26 hours on the active side is DST and scheduler drift only.
            TimeSpan age = nowUtc - lastGoodCheckUtc.Value;
            // A check timestamp in the future is clamped to zero age, so it counts as a fresh
            // check.
            if (age < TimeSpan.Zero) age = TimeSpan.Zero;

            if (age <= TimeSpan.FromHours(26))
            {
                d.Verdict = LicenseVerdict.Active;
                d.SuppressionAllowed = true;
                d.Headline = "Licence active";
                d.Detail   = expiryUtc.HasValue ? "Valid until " + expiryUtc.Value.ToString("d MMMM yyyy") + "." : "Confirmed with the licence server.";
                return d;
            }

            // Last successful check is older than ~26 hours -> running on the cached verdict.
            // The displayed number of days is the CEILING of what remains.
            double graceLeftDays = GraceDays - age.TotalDays;
            if (graceLeftDays > 0)
            {
                d.Verdict = LicenseVerdict.GraceRunning;
                d.SuppressionAllowed = true;
                d.GraceDaysLeft = (int)Math.Ceiling(graceLeftDays);
                d.ShowWarning = d.GraceDaysLeft <= WarnBelowDays;
                d.Headline = "Licence active";
                d.Detail   = string.Format(
                    "The licence server has not been reachable for {0}. Noise suppression continues for another {1} day{2}. If this computer stays offline beyond that, suppression will stop until it can check in.",
                    Describe(age), d.GraceDaysLeft, d.GraceDaysLeft == 1 ? "" : "s");
                return d;
            }

            d.Verdict = LicenseVerdict.GraceExpired;
            d.SuppressionAllowed = false;
            d.Headline = "Licence could not be confirmed";
            d.Detail   = string.Format(
                "This computer has not reached the licence server for {0}. Noise suppression has stopped. Your microphone still works normally. Connect to the network and open MuteX to restore it.",
                Describe(age));
            return d;
        }

        static string Describe(TimeSpan age)
        {
            // Example: 50 hours is shown as "2 days", 5 hours as "5 hours", and 90 minutes as "a
            // short time".
            if (age.TotalDays >= 2) return string.Format("{0:F0} days", age.TotalDays);
            if (age.TotalHours >= 2) return string.Format("{0:F0} hours", age.TotalHours);
            return "a short time";
        }
    }
}
