/*
 * Plain fields describing the outcome of an update check; the strings start empty, not null.
 */
namespace MuteXControlPanel
{
    /// <summary>Outcome of an update check.</summary>
    internal sealed class UpdateResult
    {
        public bool Attempted;
        public bool Installed;
        public string CurrentVersion = "";
        public string AvailableVersion = "";
        public string Reason = "";
    }
}
