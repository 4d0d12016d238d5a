using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace MuteXControlPanel
{
    /// <summary>What this machine says about the driver, the process and the engine.</summary>
    internal static class Status
    {
        /// <summary>The driver's COM class.</summary>
        public const string ApoClsid = "{BEF239DB-C71C-4DD7-A410-A7F710EFBEA9}";

        /// <summary>True when the driver's COM class is registered; <paramref name="path"/> is its DLL.</summary>
        public static bool ApoComInstalled(out string path)
        {
            path = "";
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Classes\CLSID\" + ApoClsid + @"\InprocServer32"))
                    path = (k == null ? null : k.GetValue("") as string) ?? "";
            }
            catch { }
            return path.Length > 0;
        }

        public static bool IsElevated()
        {
            try
            {
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>Over the last 24 hours of the driver's log: did the engine run, and how many blocks were dropped.</summary>
        public static void GetRecentModelState(out bool seen, out long under, out long over)
        {
            EngineVerdict v = EngineVerdict.Read(EngineVerdict.LogPath, DateTime.Now);
            seen  = v.ModelSeen;
            under = v.Under;
            over  = v.Over;
        }
    }
}
