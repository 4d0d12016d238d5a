using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using Xunit;

namespace MuteX.Tests
{
    /// <summary>Each switch of MuteXControlPanel.exe, run as a process from a folder standing for C:.</summary>
    public class SwitchTests : Machine
    {
        const string ApoKey = @"SOFTWARE\Classes\AudioEngine\AudioProcessingObjects\{BEF239DB-C71C-4DD7-A410-A7F710EFBEA9}";
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MuteX";

        [Fact]
        public void HelpListsTheSwitches()
        {
            string o;
            Assert.Equal(0, Run(out o, "--help"));
            Assert.Contains("--activate KEY", o);
            Assert.Contains("--verify-publisher", o);
        }

        [Fact]
        public void AnUnknownOptionIsRefusedButClassicUiIsNot()
        {
            string o;
            Assert.Equal(2, Run(out o, "--frobnicate"));
            Assert.Contains("Unknown option: --frobnicate", o);
            // --classic-ui is read after the loop, so a switch behind it must still be reached.
            Assert.Equal(0, Run(out o, "--classic-ui", "--verify-entry"));
        }

        [Fact]
        public void VerifyEntryHoldsEveryCombination()
        {
            string o;
            Assert.Equal(0, Run(out o, "--verify-entry"));
            Assert.Contains("ENTRY CONTRACT OK   12 combinations", o);
        }

        [Fact]
        public void VerifyRollbackHolds()
        {
            string o;
            Assert.Equal(0, Run(out o, "--verify-rollback"));
            Assert.Contains("ROLLBACK DECISION OK", o);
        }

        [Fact]
        public void VerifyPublisherNeedsAnAuthorityIssuedCertificate()
        {
            string o;
            Assert.Equal(1, Run(out o, "--verify-publisher"));
            Assert.Contains("FAIL  no CA-issued certificate found", o);

            using (var pki = new Certificates())
            {
                pki.IssuedAuthority();
                Assert.Equal(0, Run(out o, "--verify-publisher"));
                Assert.Contains("an authority   : CA-issued  O=Test Authority Limited", o);
                Assert.Contains("PUBLISHER RULE OK   17 cases", o);
            }
        }

        [Fact]
        public void VerifyPublisherOfAnUnsignedFile()
        {
            string o, file = Path.Combine(Dir, "unsigned.exe");
            File.WriteAllText(file, "not signed");
            Assert.Equal(4, Run(out o, "--verify-publisher", file));
            Assert.Contains("could not read a signer from " + file, o);
        }

        [Fact]
        public void VerifyUpdateRefusesWhatItCannotTrust()
        {
            string o, pkg = Path.Combine(Dir, "MuteX-Setup.exe");
            Assert.Equal(4, Run(out o, "--verify-update", pkg));
            Assert.Contains("no such file: " + pkg, o);

            File.WriteAllText(pkg, "an installer");
            Assert.Equal(3, Run(out o, "--verify-update", pkg, "00"));
            Assert.Contains("REFUSED -- sha256 mismatch", o);

            // The right digest passes the hash; only Windows can vouch for the signature.
            Assert.Equal(3, Run(out o, "--verify-update", pkg, Sha(pkg).ToLowerInvariant()));
            Assert.Contains("sha256          : matches the manifest", o);
            Assert.Contains("REFUSED -- Windows does not trust this file's signature", o);
        }

        [Fact]
        public void ActivateIsRefusedByTheServer()
        {
            string o;
            using (var server = new StandInServer())
            {
                Assert.Equal(1, Run(server.Url, out o, "--activate", "abcd-efgh-1234"));
                Assert.Contains("reason     : That licence key was not recognised.", o);
                Assert.Equal(1, Run(server.Url, out o, "--activate=ABCD-EFGH-1234"));
                Assert.Contains("activated  : no", o);
            }
            Assert.False(File.Exists(C(@"C:\ProgramData\MuteX\license.dat")));
        }

        [Fact]
        public void ActivateWithoutAKeyOrAServer()
        {
            string o;
            Assert.Equal(3, Run(out o, "--activate"));
            Assert.Contains("No licence key given.", o);
            Assert.Equal(2, Run(out o, "--activate", "ABCD-EFGH-1234"));
            Assert.Contains("The licence server could not be reached.", o);
        }

        [Fact]
        public void LicenseCheckOnAnUnlicensedMachine()
        {
            string o;
            Assert.Equal(1, Run(out o, "--license-check"));
        }

        [Fact]
        public void ReleaseLicenseWithNothingToRelease()
        {
            string o;
            Assert.Equal(0, Run(out o, "--release-license"));
            Assert.Contains("uninstall: no licence key on this computer, nothing to release",
                File.ReadAllText(C(@"C:\ProgramData\MuteX\MuteX.log")));
        }

        [Fact]
        public void CheckUpdateAgainstTheUpdateServer()
        {
            string o, files = Path.Combine(Dir, "updates");
            Directory.CreateDirectory(files);
            string installer = Path.Combine(files, "MuteX-Setup.exe");
            File.WriteAllText(installer, "the next installer");
            Set(UninstallKey, "DisplayVersion", "1.9.0");

            Assert.Equal(0, Run(out o, "--check-update"));
            Assert.Contains("result          : no update channel reachable -- nothing to do", o);

            using (var pki = new Certificates())
            {
                string[] cert = pki.TrustedServer();
                using (var server = new StandInServer(files, cert[0], cert[1]))
                {
                    Func<string, string, string, string> manifest = (version, url, sha) =>
                    {
                        File.WriteAllText(Path.Combine(files, "update.json"),
                            "{ \"version\": \"" + version + "\", \"url\": \"" + url + "\", \"sha256\": \"" + sha + "\" }");
                        return server.Url + "MuteX-Setup.exe";
                    };
                    string here = manifest("1.9", "", "");
                    Assert.Equal(0, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("manifest        : incomplete", o);

                    manifest("1.10.0", "https://elsewhere.example/MuteX-Setup.exe", Sha(installer));
                    Assert.Equal(0, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("REFUSED -- the download url is on a different host", o);

                    manifest("1.9", here, Sha(installer));
                    Assert.Equal(0, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("result          : already up to date", o);

                    // 1.10 is newer than 1.9: parts compare as numbers.
                    manifest("1.10.0", here, Sha(installer));
                    Assert.Equal(3, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("sha256          : matches the manifest", o);
                    Assert.Contains("REFUSED -- Windows does not trust this file's signature", o);

                    Set(ApoKey, "UpdatePinned", 1, RegistryValueKind.DWord);
                    Assert.Equal(11, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("pinned          : this machine is held at its current version", o);
                }
            }
        }

        static string Sha(string file)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }
    }
}
