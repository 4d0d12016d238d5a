using System;
using Microsoft.Win32;

namespace MuteXControlPanel
{
    /// <summary>
    /// Hands the licence decision to the driver: DWORD LicenceAllowed under the driver's own
    /// key, 1 when suppression may run and 0 when it may not. The driver reads it.
    /// </summary>
    internal static class LicenseGate
    {
        public const string ValueName = "LicenceAllowed";

        /// <returns>false, with the reason in <paramref name="err"/>, when the value could not be written.</returns>
        public static bool Apply(LicenseDecision decision, out bool changed, out string err)
        {
            changed = false;
            err = "";
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Updater.ApoKey, true))
                {
                    // No driver key means the driver is not installed: there is nothing to gate.
                    if (k == null) return true;
                    int want = decision.SuppressionAllowed ? 1 : 0;
                    object now = k.GetValue(ValueName);
                    changed = !(now is int) || (int)now != want;
                    if (changed) k.SetValue(ValueName, want, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
                return false;
            }
        }
    }
}
