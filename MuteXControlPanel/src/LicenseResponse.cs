namespace MuteXControlPanel
{
    /// <summary>
    /// One answer from the licence server. Fields default to "" so callers can read Length
    /// without checks.
    /// </summary>
    internal sealed class LicenseResponse
    {
        /// <summary>False only when no HTTP answer came back at all.</summary>
        public bool   Reachable;
        public string TransportError = "";
        public int    HttpStatus;
        public string Status      = "";
        public string CompanyName = "";
        public string ExpiryDate  = "";
        public string Message     = "";
    }
}
