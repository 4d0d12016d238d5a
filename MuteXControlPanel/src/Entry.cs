namespace MuteXControlPanel
{
    /// <summary>The window a launch opens before the control panel itself.</summary>
    internal enum EntryScreen { None, LicenceKey, LicenceKeyOrSeat }

    internal static class Entry
    {
        /// <summary>
        /// A key opens the panel. A granted seat does too, unless the build requires a key. A
        /// fresh machine may choose a seat only when the seat file is usable and no key is
        /// required; otherwise it must enter a key.
        /// </summary>
        public static EntryScreen Decide(bool keyed, bool seated, bool bundleUsable, bool keyRequired)
        {
            if (keyed) return EntryScreen.None;
            if (seated) return keyRequired ? EntryScreen.LicenceKey : EntryScreen.None;
            return bundleUsable && !keyRequired ? EntryScreen.LicenceKeyOrSeat : EntryScreen.LicenceKey;
        }
    }
}
