using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MuteXSetup
{
    internal static class Program
    {
        /// <summary>
        /// No switch opens the wizard. /quiet [/norestart] installs without a window, as the
        /// updater runs it (exit 0 only on success); /uninstall is the UninstallString that
        /// Add/Remove Programs runs; /uishot DIR is the layout self-check.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            bool quiet = false, noRestart = false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                if (a == "/uishot" && i + 1 < args.Length) { Windows(); return SetupForm.UiShot(args[i + 1]); }
                if (a == "/uninstall") return Uninstall(Console.WriteLine);
                if (a == "/quiet") quiet = true;
                if (a == "/norestart") noRestart = true;
            }

            if (quiet)
            {
                InstallOutcome result = InstallEngine.Run(
                    new InstallOptions { InstallWatcher = true, StartTrayWithWindows = true, NoRestart = noRestart },
                    delegate(string line, int pct) { Console.WriteLine(line); });
                return result.Succeeded ? 0 : 1;
            }

            Windows();
            Application.Run(new SetupForm());
            return 0;
        }

        static void Windows()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        /// <summary>
        /// Hands the seat back, runs the driver's uninstall step, then removes the shortcuts, the
        /// Add/Remove Programs entry and the installed files. Each step goes on after a failure;
        /// the exit code is 1 when any failed.
        /// </summary>
        internal static int Uninstall(Action<string> say)
        {
            string dir = Path.GetFullPath(Product.DefaultDir);
            int fails = 0;
            string panel = Path.Combine(dir, "MuteXControlPanel.exe");
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo(panel, "--release-license") { UseShellExecute = false }))
                {
                    p.WaitForExit(120000);
                    say("licence seat    : " + (p.ExitCode == 0 ? "released" : "could not be released (it stays allocated until an administrator releases it)"));
                }
            }
            catch (Exception ex) { say("licence seat    : not released -- " + ex.Message); }

            int code = MuteXControlPanel.Actions.RunPowerShellScript(Path.Combine(dir, Product.UninstallStep), "");
            say(Product.UninstallStep + " : exit " + code);
            if (code != 0) fails++;

            try
            {
                string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs\\MuteX");
                if (Directory.Exists(menu)) Directory.Delete(menu, true);
                using (RegistryKey run = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                    if (run != null) run.DeleteValue("MuteXTray", false);
                Registry.LocalMachine.DeleteSubKeyTree(Product.RegKey, false);
                say("shortcuts and the Add/Remove Programs entry removed");
            }
            catch (Exception ex) { say("entries         : " + ex.Message); fails++; }

            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                say("files removed   : " + dir);
            }
            catch (Exception ex) { say("files           : " + ex.Message); fails++; }
            return fails == 0 ? 0 : 1;
        }
    }
}
