namespace MuteXControlPanel
{
    /// <summary>How serious a troubleshooting finding is.</summary>
    public enum CheckLevel { Ok, Info, Warn, Fail }
}
