using System.Linq;
using Microsoft.Win32;
using MuteXControlPanel;
using Xunit;

namespace MuteX.Tests
{
    /// <summary>
    /// Each kind of Troubleshoot fix, run from its finding through Actions and the driver's scripts
    /// (stubs/bin/powershell.exe here), changes what the next check reports.
    /// </summary>
    public class FixTests : Machine
    {
        const string ClassKey = @"SOFTWARE\Classes\CLSID\{BEF239DB-C71C-4DD7-A410-A7F710EFBEA9}";
        const string Capture = @"SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Capture\";

        public FixTests()
        {
            // The scripts touch the driver's keys and every microphone this machine already has.
            Track(ClassKey);
            Track(@"SOFTWARE\Classes\AudioEngine\AudioProcessingObjects\{BEF239DB-C71C-4DD7-A410-A7F710EFBEA9}");
            using (RegistryKey cap = Registry.LocalMachine.OpenSubKey(Capture))
                foreach (string id in cap == null ? new string[0] : cap.GetSubKeyNames())
                {
                    Track(Capture + id + @"\Properties");
                    Track(Capture + id + @"\FxProperties");
                }
        }

        static CheckResult[] Check() { return Troubleshoot.RunAll(null, DeviceRecord.ReadAll()).ToArray(); }

        static void Fix(string title)
        {
            CheckResult c = Check().Single(r => r.Title == title);
            c.Fix();
        }

        static DeviceRecord Mic(string name) { return DeviceRecord.ReadAll().Single(d => d.FriendlyName == name); }

        [Fact]
        public void InstallNowInstallsTheDriverAndSetsUpTheMicrophones()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ClassKey, false);
            string mic = Microphone("Desk Mic", 48000, false, false, false);
            Fix("Noise cancellation is NOT installed");
            CheckResult[] after = Check();
            Assert.Contains(after, r => r.Title == "Noise cancellation is installed");
            Assert.DoesNotContain(after, r => r.Title.Contains(mic));
            Assert.True(System.IO.Directory.Exists(C(@"C:\ProgramData\MuteX")));
        }

        [Fact]
        public void SetUpThisMicrophoneRegistersIt()
        {
            Assert.Equal(0, Actions.RunPowerShellScript("Install-MuteX.ps1", ""));
            string mic = Microphone("USB Headset", 48000, false, false, false);
            Fix("\"" + mic + "\" is not set up for noise cancellation");
            Assert.DoesNotContain(Check(), r => r.Title.Contains(mic));
            Assert.True(Mic(mic).FullyRegistered && Mic(mic).EverRegistered);
        }

        [Fact]
        public void RepairNowFillsEverySlot()
        {
            Assert.Equal(0, Actions.RunPowerShellScript("Install-MuteX.ps1", ""));
            string mic = Microphone("Headset", 48000, false, true, false);
            Fix("\"" + mic + "\" is not set up the way this PC needs");
            Assert.DoesNotContain(Check(), r => r.Title.Contains(mic));
            Assert.True(Mic(mic).FullyRegistered);
        }

        [Fact]
        public void SwitchOnClearsDisabledEffects()
        {
            Assert.Equal(0, Actions.RunPowerShellScript("Install-MuteX.ps1", ""));
            string mic = Microphone("Array Mic", 48000, true, true, true, sysFxOff: true);
            Fix("Suppression is switched off for \"" + mic + "\"");
            Assert.DoesNotContain(Check(), r => r.Title.Contains(mic));
            Assert.False(Mic(mic).DisableSysFx);
        }
    }
}
