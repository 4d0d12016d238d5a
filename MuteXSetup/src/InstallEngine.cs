/*
 * Runs the install as a fixed sequence: optionally uninstalling a replaced product, unpacking the
 * files, running two PowerShell scripts, restarting Windows audio, adding shortcuts and the
 * uninstall entry, then grading the driver's log. Each step reports a line and a percentage
 * through the caller's callback, and -1 marks an extra line that does not move the percentage. A
 * thrown exception anywhere in Run's try block ends the run in its single catch, which names the
 * last step begun and leaves Succeeded false.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

namespace MuteXSetup
{
    internal sealed class InstallOptions
    {
        /// <summary>The background service that re-applies suppression when a headset is plugged in.</summary>
        public bool InstallWatcher;
        /// <summary>
        /// Passed straight to SetupForm.CreateShortcuts.
        /// </summary>
        public bool StartTrayWithWindows;
        /// <summary>Leave the Windows audio service alone (the updater's /norestart).</summary>
        public bool NoRestart;
    }

    internal sealed class InstallOutcome
    {
        /// <summary>
        /// Set only after the health check is reached; Health keeps its -1 default when the run
        /// fails earlier.
        /// </summary>
        public bool Succeeded;
        /// <summary>No microphone was connected: installed, and not a failure.</summary>
        public bool NoMicrophone;
        /// <summary>From the driver's log since the install began: 0 loaded, 1 nothing yet, 2 a load failure, 3 no log, -1 the check failed.</summary>
        public int Health = -1;
    }

    /// <summary>
    /// The install itself, for the wizard and for /quiet. Every step reports a line and a
    /// percentage; a step that fails ends the run with its reason as the last line.
    /// </summary>
    internal static class InstallEngine
    {
        /// <summary>
        /// Health expects each line to start with a 23-character "yyyy-MM-dd HH:mm:ss.fff"
        /// timestamp.
        /// </summary>
        const string LogPath = @"C:\ProgramData\MuteX\MuteX.log";
        /// <summary>
        /// Each subkey is one capture endpoint, read by AnyMicrophone.
        /// </summary>
        const string Capture = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture";

        public static InstallOutcome Run(InstallOptions options, Action<string, int> progress)
        {
            var result = new InstallOutcome();
            // Taken before any step, so Health counts only log lines written during this run.
            DateTime began = DateTime.Now;
            string dir = Path.GetFullPath(Product.DefaultDir);
            string step = "";
            // Only lines reported through this wrapper update step; lines sent straight to
            // progress leave the failure message naming the step before them.
            Action<string, int> at = (what, pct) => { step = what; progress(what, pct); };
            try
            {
                at("Installing " + Product.FullName + " " + Product.Version + " into " + dir, 2);
                if (Product.OtherBrandInstalled())
                {
                    at("Removing " + Product.OtherName + ", which MuteX replaces", 5);
                    // RemoveOtherBrand catches its own errors, so a failed removal is logged and
                    // the install goes on.
                    progress(RemoveOtherBrand(), -1);
                }

                at("Unpacking the product files", 10);
                Directory.CreateDirectory(dir);
                SetupForm.ExtractPayload(dir);
                progress("Copied the product files into " + dir, 30);

                at("Installing the audio component (Install-MuteX.ps1)", 40);
                Script(dir, "Install-MuteX.ps1", options.InstallWatcher ? "-Watcher" : "");

                at("Setting up the microphones (Apo-On.ps1)", 60);
                // With no microphone the Apo-On script is skipped rather than failing the run.
                if (!AnyMicrophone())
                {
                    result.NoMicrophone = true;
                    progress("No microphone is connected; it is set up when one is plugged in", -1);
                }
                else Script(dir, "Apo-On.ps1", "-AllSlots");

                if (!options.NoRestart)
                {
                    at("Restarting Windows audio", 80);
                    try
                    {
                        using (var audio = new ServiceController("Audiosrv"))
                        {
                            // Each wait gives up after 30 seconds by throwing, which the catch
                            // below reports without stopping the install.
                            audio.Stop();
                            audio.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                            audio.Start();
                            audio.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        }
                    }
                    // Not fatal: the driver is picked up at the next restart of the audio service.
                    catch (Exception ex) { progress("Windows audio could not be restarted (" + ex.Message + "); it picks MuteX up after a restart", -1); }
                }

                at("Adding the shortcuts and the Add/Remove Programs entry", 86);
                SetupForm.CreateShortcuts(dir, options.StartTrayWithWindows);
                SetupForm.WriteUninstallEntry(dir);

                at("Checking the audio component", 92);
                result.Health = Health(began);
                progress("Health check: " + result.Health, 100);
                // Reached only when no step threw.
                result.Succeeded = true;
            }
            catch (Exception ex)
            {
                // For example, Apo-On.ps1 exiting with 1 gives "FAILED: Setting up the microphones
                // (Apo-On.ps1) -- Apo-On.ps1 ended with exit code 1".
                progress("FAILED: " + step + " -- " + ex.Message, -1);
            }
            return result;
        }

        static void Script(string dir, string name, string args)
        {
            int code = MuteXControlPanel.Actions.RunPowerShellScript(Path.Combine(dir, name), args);
            // Any nonzero exit code becomes an exception, which Run reports as the current step's
            // failure.
            if (code != 0) throw new Exception(name + " ended with exit code " + code);
        }

        /// <summary>Runs the replaced product's recorded uninstall, quietly. Returns the line to log.</summary>
        static string RemoveOtherBrand()
        {
            try
            {
                string cmd;
                // A missing key leaves k null and the call throws, reported by the catch as not
                // removed; without a quiet string, " /quiet" is appended to the plain one.
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Product.OtherRegKey))
                    cmd = (k.GetValue("QuietUninstallString") as string) ?? ((k.GetValue("UninstallString") as string) + " /quiet");
                cmd = cmd.Trim();
                // "C:\path with spaces\uninstall.exe" /args, or the same unquoted.
                int end = cmd.StartsWith("\"") ? cmd.IndexOf('"', 1) : cmd.IndexOf(' ');
                string exe = end < 0 ? cmd.Trim('"') : cmd.Substring(0, end).Trim('"');
                string args = end < 0 ? "" : cmd.Substring(end + 1).Trim();
                using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    // Waits at most five minutes; if the uninstaller is still running, reading
                    // ExitCode throws and the catch reports it.
                    p.WaitForExit(300000);
                    return Product.OtherName + " uninstall ended with exit code " + p.ExitCode;
                }
            }
            catch (Exception ex) { return Product.OtherName + " could not be removed (" + ex.Message + "); installing anyway"; }
        }

        static bool AnyMicrophone()
        {
            // A missing Capture key counts as no microphone.
            using (RegistryKey cap = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Capture))
                foreach (string id in cap == null ? new string[0] : cap.GetSubKeyNames())
                    using (RegistryKey ep = cap.OpenSubKey(id))
                        if (ep.GetValue("DeviceState") is int && (int)ep.GetValue("DeviceState") == 1) return true;
            return false;
        }

        /// <summary>The driver's load lines written since <paramref name="since"/>: the last one decides.</summary>
        internal static int Health(DateTime since)
        {
            // Any read error returns -1; a missing log returns 3.
            try
            {
                if (!File.Exists(LogPath)) return 3;
                // Stays 1 when no load line in the window is found.
                int health = 1;
                foreach (string line in File.ReadAllLines(LogPath))
                {
                    DateTime when;
                    if (line.Length < 23 || !DateTime.TryParseExact(line.Substring(0, 23), "yyyy-MM-dd HH:mm:ss.fff",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out when) || when < since) continue;
                    // Later lines overwrite earlier ones, so a failure followed by a successful
                    // load gives 0.
                    if (line.Contains("df.dll loaded OK")) health = 0;
                    else if (line.Contains("df.dll LOAD FAILED")) health = 2;
                }
                return health;
            }
            catch { return -1; }
        }
    }
}
