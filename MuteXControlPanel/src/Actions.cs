using System;
using System.Diagnostics;
using System.IO;

namespace MuteXControlPanel
{
    /// <summary>Runs the driver's PowerShell scripts. The setup links this file.</summary>
    internal static class Actions
    {
        /// <summary>
        /// Runs a script beside the running program (or at the full path given) and waits for it.
        /// </summary>
        /// <returns>The script's exit code, or -1 when it could not be started.</returns>
        public static int RunPowerShellScript(string script, string args, bool showWindow = false)
        {
            try
            {
                string path = Path.IsPathRooted(script) ? script : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, script);
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -File \"" + path + "\" " + (args ?? ""))
                {
                    UseShellExecute = false,
                    CreateNoWindow = !showWindow,
                };
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch { return -1; }
        }
    }
}
