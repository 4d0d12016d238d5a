namespace MuteXControlPanel
{
    /// <summary>
    /// Status strings as returned by the licence server. Kept as plain strings rather than an
    /// enum so an unknown value from a newer server never crashes an older client -- it is
    /// simply not authoritative.
    /// </summary>
    internal static class LicenseStatus
    {
        public const string Active          = "active";
        public const string Expired         = "expired";
        public const string Inactive        = "inactive";
        public const string MachineMismatch = "machine_mismatch";
        public const string Revoked         = "revoked";
        public const string Cancelled       = "cancelled";
        public const string NotFound        = "not_found";
        public const string Error           = "error";

        /// <summary>True only for the statuses the server has actually made a decision about.</summary>
        public static bool IsAuthoritative(string s)
        {
            // "error", an empty string and unknown strings are all non-authoritative. A null input
            // also returns false, because no case matches it.
            switch (s)
            {
                case Active:
                case Expired:
                case Revoked:
                case Inactive:
                case MachineMismatch:
                case Cancelled:
                case NotFound:
                    return true;
            }
            return false;
        }
    }
}
