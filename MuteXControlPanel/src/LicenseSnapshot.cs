namespace MuteXControlPanel
{
    /// <summary>What the UI and the switches are shown about this machine's licence at one moment.</summary>
    internal sealed class LicenseSnapshot
    {
        public LicenseRecord   Record   = new LicenseRecord();
        public LicenseDecision Decision = new LicenseDecision();

        /// <summary>False when the last call to the licence server got no answer at all.</summary>
        public bool   ServerReachable = true;

        /// <summary>Why the decision could not be applied to the driver; "" when it was.</summary>
        public string GateError = "";

        /// <summary>
        /// The seat-file era, before licence keys: only on a build that does not require a key
        /// and only while no key is recorded. Never on this build.
        /// </summary>
        public bool LegacySeatMode
        {
#pragma warning disable 162
            get { return !LicenseService.RequireLicenceKey && !Record.IsActivated; }
#pragma warning restore 162
        }
    }
}
