extern alias setup;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using setup::MuteXSetup;

namespace MuteX.Tests
{
    /// <summary>MuteX-Setup.exe: its switches as processes, and the wizard under Xvfb.</summary>
    public class SetupTests : Machine
    {
        const string ClassKey = @"SOFTWARE\Classes\CLSID\{BEF239DB-C71C-4DD7-A410-A7F710EFBEA9}";
        const string Capture = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture\";

        public SetupTests() { TrackInstall(); }

        /// <summary>Runs <paramref name="action"/> without the stand-in on PATH: powershell.exe cannot be started at all.</summary>
        static void WithoutPowerShell(Action action)
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", string.Join(":", path.Split(':').Where(p => !p.EndsWith("stubs/bin"))));
            try { action(); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        static object RegValue(string key, string name)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key)) return k == null ? null : k.GetValue(name);
        }

        [Fact]
        public void QuietInstallThenUninstall()
        {
            string mic = Microphone("USB Headset", 48000, false, false, false);
            // The product this one replaces, with its recorded uninstall.
            string other = Path.Combine(Dir, "klearit-uninstall.sh");
            File.WriteAllText(other, "#!/bin/sh\necho \"$@\" > \"" + Dir + "/klearit-removed\"\n");
            Set(Product.OtherRegKey, "UninstallString", "\"" + other + "\"");
            Start("chmod", "+x \"" + other + "\"").WaitForExit();

            string o;
            Assert.Equal(0, RunSetup(out o, "/quiet", "/norestart"));
            string dir = Path.Combine(Dir, "MuteX");
            Assert.Equal("/quiet", File.ReadAllText(Path.Combine(Dir, "klearit-removed")).Trim());
            foreach (string f in new[] { "MuteXControlPanel.exe", "MuteXControlPanel.exe.config", "LICENCE.txt", "THIRD-PARTY-NOTICES.txt", "MuteX-Setup.exe" })
                Assert.True(File.Exists(Path.Combine(dir, f)), f);
            Assert.Equal(Path.Combine(dir, "df.dll"), RegValue(ClassKey + @"\InprocServer32", ""));
            Assert.Equal(Product.Version, RegValue(Product.RegKey, "DisplayVersion"));
            Assert.Equal("\"" + Path.Combine(dir, "MuteX-Setup.exe") + "\" /uninstall", RegValue(Product.RegKey, "UninstallString"));
            Assert.True(MuteXControlPanel.DeviceRecord.ReadAll().Single(d => d.FriendlyName == mic).FullyRegistered);

            using (var p = Start("mono", "\"" + Path.Combine(dir, "MuteX-Setup.exe") + "\" /uninstall"))
            {
                o = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                Assert.Equal(0, p.ExitCode);
            }
            Assert.Null(RegValue(ClassKey + @"\InprocServer32", ""));
            Assert.Null(RegValue(Product.RegKey, "DisplayVersion"));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void QuietInstallFailsWhenAScriptFails()
        {
            string o = null;
            WithoutPowerShell(() => Assert.Equal(1, RunSetup(out o, "/quiet")));
            Assert.Contains("FAILED: Installing the audio component (Install-MuteX.ps1) -- Install-MuteX.ps1 ended with exit code -1", o);
            Assert.Null(RegValue(Product.RegKey, "DisplayVersion"));
        }

        [Fact]
        public void UiShotChecksEveryPageAtThreeScales()
        {
            string o, shots = Path.Combine(Dir, "shots");
            Assert.Equal(0, RunSetup(out o, "/uishot", shots));
            Assert.Equal(18, Directory.GetFiles(shots, "*.png").Length);
            Assert.Contains("RESULT OK", File.ReadAllText(Path.Combine(shots, "layout-report.txt")));
        }

        // ---- the wizard, in this process --------------------------------------

        static T F<T>(SetupForm f, string name)
        {
            return (T)typeof(SetupForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        static string Title(SetupForm f) { return F<Label>(f, "_title").Text; }
        static string Body(SetupForm f) { return string.Join("\n", F<Panel>(f, "_body").Controls.Cast<Control>().Select(c => c.Text)); }

        [Fact]
        public void WelcomeSaysWhatThisRunWillDo()
        {
            var cases = new Dictionary<string, string> { { "", "Welcome" }, { "0.9.5", "Update" }, { Product.Version, "Repair" }, { "7.0", "Reinstall" } };
            foreach (var c in cases)
            {
                if (c.Key.Length > 0) Set(Product.RegKey, "DisplayVersion", c.Key);
                using (var f = new SetupForm()) Assert.Equal(c.Value, Title(f));
            }
        }

        [Fact]
        public void InstalledVersionsCompareAsNumbers()
        {
            var cases = new Dictionary<string, int?> { { "1.0", 1 }, { " 01.00.000 ", 0 }, { "2.5-beta.1", -1 }, { "1.0.0.0", -1 } };
            foreach (var c in cases)
            {
                Set(Product.RegKey, "DisplayVersion", c.Key);
                Assert.Equal(c.Value, Product.CompareToInstalled());
            }
        }

        /// <summary>Walks the wizard from Welcome through the install, and returns the last page.</summary>
        static SetupForm Install()
        {
            var f = new SetupForm();
            f.Show();
            Button next = F<Button>(f, "_next");
            next.PerformClick();
            Assert.Equal("Licence agreement", Title(f));
            Assert.False(next.Enabled);
            F<CheckBox>(f, "_acceptLicence").Checked = true;
            Assert.True(next.Enabled);
            next.PerformClick();
            Assert.Equal("Third-party notices", Title(f));
            Assert.Contains("DeepFilterNet", Body(f));
            next.PerformClick();
            Assert.Equal("Install", next.Text);
            next.PerformClick();
            Assert.Equal("Installing", Title(f));
            for (int i = 0; i < 600 && F<int>(f, "_page") != 5; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            Assert.Equal(5, F<int>(f, "_page"));
            return f;
        }

        [Fact]
        public void TheWizardInstalls()
        {
            Microphone("Desk Mic", 48000, false, false, false);
            using (SetupForm f = Install())
            {
                Assert.Equal("Installation complete", Title(f));
                Assert.Equal(100, F<ProgressBar>(f, "_bar").Value);
                Assert.Contains("MuteX is installed and registered on this computer's microphone.", Body(f));
            }
        }

        [Fact]
        public void TheWizardWithNoMicrophone()
        {
            using (RegistryKey cap = Registry.LocalMachine.OpenSubKey(Capture))
                foreach (string id in cap == null ? new string[0] : cap.GetSubKeyNames())
                    Set(Capture + id, "DeviceState", 4, RegistryValueKind.DWord);
            using (SetupForm f = Install())
            {
                Assert.Equal("Installation complete", Title(f));
                Assert.Contains("MuteX is installed. No microphone was connected during setup.", Body(f));
            }
        }

        [Fact]
        public void TheWizardShowsWhyItFailed()
        {
            WithoutPowerShell(() =>
            {
                using (SetupForm f = Install())
                {
                    Assert.Equal("Setup did not complete", Title(f));
                    Assert.Contains("FAILED: Installing the audio component (Install-MuteX.ps1)", Body(f));
                }
            });
        }

        [Fact]
        public void HealthIsTheDriversLastWordSinceTheInstallBegan()
        {
            DateTime began = new DateTime(2026, 12, 1, 9, 0, 0);
            Assert.Equal(3, InstallEngine.Health(began));
            Func<int, string, string> L = (min, msg) => began.AddMinutes(min).ToString("yyyy-MM-dd HH:mm:ss.fff") + " [pid 9] Initialize - " + msg;
            Write(@"C:\ProgramData\MuteX\MuteX.log", L(-5, "df.dll loaded OK"));
            Assert.Equal(1, InstallEngine.Health(began));
            Write(@"C:\ProgramData\MuteX\MuteX.log", L(-5, "df.dll loaded OK"), L(1, "df.dll LOAD FAILED, GetLastError=126"));
            Assert.Equal(2, InstallEngine.Health(began));
            Write(@"C:\ProgramData\MuteX\MuteX.log", L(1, "df.dll LOAD FAILED, GetLastError=126"), L(2, "df.dll loaded OK"));
            Assert.Equal(0, InstallEngine.Health(began));
        }

        [Fact]
        public void AFileInUseIsSetAsideAndSweptNextTime()
        {
            string dir = Path.Combine(Dir, "MuteX"), target = Path.Combine(dir, "MuteXControlPanel.exe");
            Directory.CreateDirectory(dir);
            File.WriteAllText(target, "old build");
            string zip = Path.Combine(Dir, "payload.zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var w = new StreamWriter(z.CreateEntry("MuteXControlPanel.exe").Open())) w.Write("new build");

            using (ZipArchive z = ZipFile.OpenRead(zip))
            using (new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.None))   // running
                InUseFiles.Extract(z.Entries[0], target);
            Assert.Equal("new build", File.ReadAllText(target));
            // The copy in use was set aside (Mono empties it first; Windows leaves it whole).
            Assert.StartsWith(target + ".old-", Directory.GetFiles(dir).Single(f => f != target));

            InUseFiles.SweepOld(dir);
            Assert.Equal(new[] { target }, Directory.GetFiles(dir));
        }
    }
}
