using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace MuteX.Tests
{
    /// <summary>Each switch of MuteXControlPanel.exe, run as a process from a folder standing for C:.</summary>
    public class SwitchTests : Machine
    {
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
            TrackInstall();
            string o, files = Path.Combine(Dir, "updates");
            Directory.CreateDirectory(files);
            Assert.Equal(0, Run(out o, "--check-update"));
            Assert.Contains("result          : no update channel reachable -- nothing to do", o);

            Assert.Equal(0, RunSetup(out o, "/quiet", "/norestart"));
            using (var pki = new Certificates())
            {
                string[] cert = pki.TrustedServer();
                pki.IssuedAuthority();
                // One build, signed by the publisher, stands for 1.1.0 and for the 1.0.0 to roll back to;
                // the driver's file is signed by the same certificate, as its package would be.
                string installer = Path.Combine(files, "MuteX-Setup.exe"), other = Path.Combine(files, "Other-Setup.exe");
                File.Copy(Setup, installer);
                pki.Sign(installer, "Cyvotra Communications Limited");
                File.Copy(installer, Path.Combine(Dir, "MuteX", "df.dll"));
                File.Copy(Setup, other);
                pki.Sign(other, "Other Organisation Limited");
                using (var server = new StandInServer(files, cert[0], cert[1]))
                {
                    string here = server.Url + "MuteX-Setup.exe";
                    Action<string, string, string> manifest = (version, url, sha) =>
                        File.WriteAllText(Path.Combine(files, "update.json"),
                            "{ \"version\": \"" + version + "\", \"url\": \"" + url + "\", \"sha256\": \"" + sha + "\", " +
                            "\"rollback_version\": \"1.0.0\", \"rollback_url\": \"" + here + "\", \"rollback_sha256\": \"" + Sha(installer) + "\" }");
                    manifest("1.1", "", "");
                    Assert.Equal(0, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("manifest        : incomplete", o);

                    manifest("1.1.0", "https://elsewhere.example/MuteX-Setup.exe", Sha(installer));
                    Assert.Equal(0, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("REFUSED -- the download url is on a different host", o);

                    manifest("1.0", here, Sha(installer));
                    Assert.Equal(0, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("result          : already up to date", o);

                    // Windows trusts the other organisation's signature; the publisher rule refuses it.
                    manifest("1.1.0", server.Url + "Other-Setup.exe", Sha(other));
                    Assert.Equal(3, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("signature       : valid according to Windows", o);
                    Assert.Contains("offered   CA-issued  O=Other Organisation Limited", o);
                    // Once its certificate is revoked, Windows no longer trusts the signature.
                    pki.Revoke("Other Organisation Limited");
                    Assert.Equal(3, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("REFUSED -- Windows does not trust this file's signature", o);

                    manifest("1.1.0", here, Sha(installer));
                    Assert.Equal(10, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("publisher       : same certificate as the installed product", o);
                    Assert.Contains("result          : updated to 1.1.0", o);

                    Write(@"C:\ProgramData\MuteX\MuteX.log", DateTime.Now.AddSeconds(1).ToString("yyyy-MM-dd HH:mm:ss.fff") + " [pid 9] df.dll LOAD FAILED, GetLastError=126");
                    Assert.Equal(12, Run(server.Url, out o, "--check-update"));
                    Assert.Contains("result          : rolled back to 1.0.0 and pinned", o);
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
