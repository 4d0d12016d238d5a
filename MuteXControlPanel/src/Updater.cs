/*
 * Checks a publisher manifest for a newer build of the installed product, downloads the installer
 * to the temp folder, and refuses it unless its SHA-256, the Windows signature check and the
 * signer's identity all match, then runs it silently and maps each outcome to an exit code. Run
 * drives the sequence: it first settles any update still on probation by reading load results from
 * the audio component's log, then honours a pin, the audio-in-use check and an optional hour
 * window before downloading. Probation, pin and rollback state is kept as values under the APO
 * registry key in HKLM. These values are written after a successful install and read on a later
 * run, so Run must be called again for a probation to resolve. A failed install or a failed
 * probation leads to Rollback, which installs the manifest's previous build when one is published
 * and pins the machine so later runs stop offering the failed build.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Win32;

namespace MuteXControlPanel
{
    /// <summary>
    /// Fetches a publisher manifest, downloads the installer, checks it, runs it.
    ///
    /// Returns a distinct code for each outcome.
    /// </summary>
    static class Updater
    {
        /// <summary>
        /// Exit codes returned by Run, Rollback and VerifyOnly. ExitUpToDate doubles as
        /// VerifyOnly's pass result, and ExitNoServer covers both an unreachable manifest and a
        /// failed download.
        /// </summary>
        public const int ExitUpToDate  = 0;
        public const int ExitInstalled = 10;
        public const int ExitDeferred  = 11;
        public const int ExitNoServer  = 2;
        public const int ExitRefused   = 3;
        public const int ExitError     = 4;
        /// <summary>
        /// A build was rejected and the previous one was installed.
        /// Distinct from other failures.
        /// </summary>
        public const int ExitRolledBack = 12;

        /// <summary>
        /// HKLM key where this class reads and writes its own state: the pin flag and reason, the
        /// install window hours, the probation values and the rollback history.
        /// </summary>
        internal const string ApoKey =
            @"SOFTWARE\Classes\AudioEngine\AudioProcessingObjects\{BEF239DB-C71C-4DD7-A410-A7F710EFBEA9}";

        /// <summary>
        /// Read only for DisplayVersion, which InstalledVersion treats as the current version.
        /// </summary>
        const string UninstallKey =
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MuteX";

        /// <summary>
        /// Days after UpdateProbationSinceUtc with no log evidence before ResolveProbation stops
        /// watching. The check uses TotalDays with a strict greater-than, so 14.5 days is over the
        /// limit but exactly 14 is not.
        /// </summary>
        const int ProbationDays = 14;

        /// <summary>
        /// Tried in order because a deployed machine cannot tell us what the
        /// server supports before it has successfully fetched something.
        /// </summary>
        static readonly string[] ManifestNames = new string[] { "update.json", "usage.json" };

        /// <summary>
        /// Sent as the X-API-KEY header on the manifest request and on every download, including
        /// rollback downloads.
        /// </summary>
        internal const string ApiKey = "YOUR_API_KEY";

        /// <summary>
        /// Fields parsed from the manifest. An empty string means absent, which is what Field
        /// returns for a missing key, so parsed fields are not null.
        /// </summary>
        internal sealed class Manifest
        {
            public string Version = "";
            public string Url = "";
            /// <summary>Hex SHA-256 of the installer at Url.</summary>
            public string Sha256 = "";

            /// <summary>
            /// Previous build to return to when an update fails.
            /// </summary>
            public string RollbackVersion = "";
            public string RollbackUrl = "";
            public string RollbackSha256 = "";

            /// <summary>True once there is somewhere to roll back TO.</summary>
            public bool HasRollback
            {
                get
                {
                    // All three values are needed because Rollback downloads RollbackUrl and
                    // Verify checks the file against RollbackSha256. FetchManifest blanks all
                    // three when the rollback host differs, which turns this false.
                    return RollbackVersion.Length > 0
                        && RollbackUrl.Length > 0 && RollbackSha256.Length > 0;
                }
            }

            public Manifest AsRollback()
            {
                // Repackages the rollback build as a plain manifest so Download and Verify can
                // handle it unchanged. The copy has empty rollback fields, so HasRollback on it is
                // false.
                return new Manifest
                {
                    Version = RollbackVersion, Url = RollbackUrl, Sha256 = RollbackSha256
                };
            }
        }

        /// <summary>
        /// Authenticode check from wintrust.dll. WinVerifyTrustOk treats a zero return as trusted
        /// and any other value as not trusted.
        /// </summary>
        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true,
            CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int WinVerifyTrust(
            IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            IntPtr pWVTData);

        /// <summary>
        /// Light check that fetches the manifest with a no-op logger and compares versions,
        /// skipping probation, pin, audio, window and download. An exception or an unreachable
        /// server also yields false, so false does not separate "up to date" from "could not tell".
        /// </summary>
        public static bool IsUpdateAvailable(out string available, out string current)
        {
            available = "";
            current = "";
            try
            {
                current = InstalledVersion();
                Manifest m = FetchManifest(delegate(string x) { });
                if (m == null) return false;
                available = m.Version;
                // An empty installed version makes CompareVersions return 1, so an unreadable or
                // missing install reports an update as available.
                return CompareVersions(m.Version, current) > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Compares the advertised version against the installed
        /// one and runs the installer when there is something to do.</summary>
        public static int Run(Action<string> say)
        {
            UpdateResult r = new UpdateResult();
            try
            {
                r.CurrentVersion = InstalledVersion();
                say("current version : " + (r.CurrentVersion.Length > 0 ? r.CurrentVersion : "(unknown)"));

                // A previous update is still on probation. Resolve what it
                // turned out to be BEFORE doing anything else.
                int? probation = ResolveProbation(say);
                // A probation that ended in a rollback attempt or a server failure ends the run
                // with that code. Null means carry on with a normal update check.
                if (probation.HasValue)
                    return probation.Value;

                // Rollback sets this value through PinWithReason, so after any rollback every
                // later run stops here. ReadDword returns -1 for a missing value, which counts as
                // not pinned.
                if (ReadDword("UpdatePinned") == 1)
                {
                    say("pinned          : this machine is held at its current version by policy");
                    r.Reason = "pinned";
                    return ExitDeferred;
                }

                // Fetched after the pin check, so a pinned machine makes no network request on
                // this path.
                Manifest m = FetchManifest(say);
                if (m == null) return ExitNoServer;
                r.AvailableVersion = m.Version;
                say("available       : " + m.Version);

                // Example: available 1.2.10 against installed 1.2.9 compares 10 with 9 in the
                // third part and goes on. 1.2 against 1.2.0 compares equal, because a missing part
                // counts as 0, and ends the run as up to date.
                if (CompareVersions(m.Version, r.CurrentVersion) <= 0)
                {
                    say("result          : already up to date");
                    return ExitUpToDate;
                }

                // The audio and window checks come after the version check, so an up-to-date
                // machine reports ExitUpToDate rather than a deferral. They come before the
                // download, so nothing is fetched that cannot be installed now.
                if (AudioIsActive(say))
                {
                    say("result          : audio is in use right now -- deferred");
                    r.Reason = "in use";
                    return ExitDeferred;
                }
                if (!WithinInstallWindow(say))
                {
                    r.Reason = "outside install window";
                    return ExitDeferred;
                }

                // Download returns a unique temp path, or null after deleting its own partial
                // file.
                string file = Download(m, say);
                if (file == null) return ExitNoServer;

                // The finally below deletes the installer in every case: when verification refuses
                // it, after it runs, and after Rollback takes over.
                try
                {
                    if (!Verify(file, m, say)) return ExitRefused;

                    say("installing      : silently, no restart prompt");
                    // Blocks for up to 15 minutes. A return of -1 means the installer had not
                    // exited by then.
                    int exit = RunInstaller(file);
                    say("installer exit  : " + exit);
                    r.Attempted = true;

                    // Only exit code zero counts as success. Any other code, including -1 for a
                    // timeout, goes to Rollback.
                    if (exit == 0)
                    {
                        r.Installed = true;
                        say("result          : updated to " + m.Version);

                        // Record what was just installed and start its
                        // probation.
                        WriteString("LastUpdateInstalled", m.Version);
                        WriteString("LastUpdateUtc", DateTime.UtcNow.ToString("o",
                            CultureInfo.InvariantCulture));

                        // ResolveProbation reads these values at the start of the next run. The
                        // start time is written in round-trip "o" format so it parses back as UTC.
                        WriteString("UpdateProbationVersion", m.Version);
                        WriteString("UpdateProbationSinceUtc", DateTime.UtcNow.ToString("o",
                            CultureInfo.InvariantCulture));
                        WriteString("UpdateProbationPreviousVersion", r.CurrentVersion);

                        say("probation       : watching until the audio component is seen to load");
                        if (!m.HasRollback)
                            say("                  NOTE: no rollback build is published, so a failure here can only pin this machine, not undo the update.");

                        return ExitInstalled;
                    }

                    say("result          : the installer failed with " + exit +
                        " -- this machine may be partly updated");
                    // Rollback gets the same manifest, whose rollback fields name the previous
                    // build. Its return code becomes this run's result.
                    return Rollback(m, "installer for " + m.Version + " failed with " + exit, say);
                }
                finally
                {
                    // Deletion errors are ignored, for example when a timed-out installer still
                    // holds the file open.
                    try { File.Delete(file); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Any exception the helpers do not handle, such as a failure to start the
                // installer process, ends the run with ExitError and logs its message.
                say("error           : " + ex.Message);
                return ExitError;
            }
        }

        /// <summary>
        /// Tries each name in ManifestNames against LicenseApi.BaseUrl until one returns a body. It
        /// then extracts the fields and rejects the manifest when a required field is missing or
        /// the download URL leaves the host that served it. Every failure is logged and returns
        /// null, so callers only test for null.
        /// </summary>
        static Manifest FetchManifest(Action<string> say)
        {
            // The update host refuses the old default protocol, so the newer
            // ones are enabled before the first request.
            try
            {
                // This setting applies to the whole process, so it also affects every later
                // request this process makes. If the platform rejects the value, the exception is
                // ignored.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch (Exception) { }

            string used = null;
            string body = null;
            Exception lastError = null;
            // The first name that answers wins. A later name is tried only after an exception,
            // such as an HTTP error status, and only the last error is reported.
            foreach (string name in ManifestNames)
            {
                string url = LicenseApi.BaseUrl + name;
                try
                {
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    req.Headers.Add("X-API-KEY", ApiKey);
                    req.UserAgent = "MuteX/1.0";
                    req.Timeout = 20000;
                    req.ReadWriteTimeout = 20000;

                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        body = rd.ReadToEnd();

                    // Keeps the exact URL that answered, which SameHost later compares the
                    // download and rollback URLs against.
                    used = url;
                    say("manifest        : " + name);
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }
            if (body == null)
            {
                say("manifest        : could not be fetched from " + LicenseApi.BaseUrl +
                    " (tried " + string.Join(", ", ManifestNames) + ")" +
                    (lastError != null ? " -- " + lastError.Message : ""));
                return null;
            }

            // Parsed without a serialiser: a flat document does not
            // justify dragging a JSON library into the tray application.
            try
            {
                Manifest m = new Manifest
                {
                    Version = Field(body, "version"),
                    Url     = Field(body, "url"),
                    Sha256  = Field(body, "sha256"),
                    RollbackVersion = Field(body, "rollback_version"),
                    RollbackUrl     = Field(body, "rollback_url"),
                    RollbackSha256  = Field(body, "rollback_sha256")
                };
                // Rollback fields may be empty; only these three are required.
                if (m.Version.Length == 0 || m.Url.Length == 0 || m.Sha256.Length == 0)
                {
                    say("manifest        : incomplete -- version, url and sha256 are all required");
                    return null;
                }
                // Only accept an update URL on the same host we already used
                // to fetch the manifest, for downloads as well as rollbacks.
                if (!SameHost(m.Url, used))
                {
                    say("manifest        : REFUSED -- the download url is on a different host");
                    return null;
                }
                // A rollback URL on another host only drops the rollback and leaves the main
                // update usable. A download URL on another host rejects the whole manifest.
                if (m.HasRollback && !SameHost(m.RollbackUrl, used))
                {
                    say("manifest        : REFUSED -- the rollback url is on a different host, ignoring it");
                    m.RollbackVersion = "";
                    m.RollbackUrl = "";
                    m.RollbackSha256 = "";
                }
                return m;
            }
            catch (Exception ex)
            {
                say("manifest        : could not be read (" + ex.Message + ")");
                return null;
            }
        }

        /// <summary>
        /// Reads one string field out of a flat JSON object.
        ///
        /// Not a general parser: it finds the quoted string that follows a key
        /// and nothing else.
        /// </summary>
        internal static string Field(string json, string name)
        {
            // Key matching ignores case and takes the first occurrence anywhere in the text.
            // Example: for {"version": "1.4.2"} and name version, the search finds the quoted key,
            // then the colon after it, then returns the text between the next two quotes, 1.4.2,
            // trimmed.
            if (string.IsNullOrEmpty(json)) return "";
            string key = "\"" + name + "\"";
            int k = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (k < 0) return "";
            int colon = json.IndexOf(':', k + key.Length);
            if (colon < 0) return "";
            int open = json.IndexOf('"', colon + 1);
            if (open < 0) return "";
            int close = json.IndexOf('"', open + 1);
            if (close < 0) return "";
            return json.Substring(open + 1, close - open - 1).Trim();
        }

        /// <summary>
        /// True only when both strings parse as absolute URIs with the same host name, ignoring
        /// case, and a uses https. The scheme of b and the ports are not compared. Any parse
        /// failure, including a null argument, returns false.
        /// </summary>
        static bool SameHost(string a, string b)
        {
            try
            {
                Uri ua = new Uri(a);
                Uri ub = new Uri(b);
                return string.Equals(ua.Host, ub.Host, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(ua.Scheme, "https", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Streams the response into a new temp file named with a fresh GUID, so separate runs
        /// never share a path. The caller owns the returned file and must delete it.
        /// </summary>
        static string Download(Manifest m, Action<string> say)
        {
            string path = Path.Combine(Path.GetTempPath(),
                "MuteX-Update-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                say("downloading     : " + m.Url);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(m.Url);
                req.Headers.Add("X-API-KEY", ApiKey);
                req.UserAgent = "MuteX/1.0";
                // Allows 60 seconds to get the response and 5 minutes for each stream read,
                // compared with 20 seconds for the manifest request.
                req.Timeout = 60000;
                req.ReadWriteTimeout = 300000;

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream input = resp.GetResponseStream())
                using (FileStream output = File.Create(path))
                    input.CopyTo(output);

                say("downloaded      : " + new FileInfo(path).Length.ToString("N0") + " bytes");
                return path;
            }
            catch (Exception ex)
            {
                say("download        : failed (" + ex.Message + ")");
                // A failed transfer may leave a partial file, which is removed here before
                // returning null.
                try { File.Delete(path); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Checks a local file by the same rules Verify applies to a download. It returns
        /// ExitUpToDate when the file would install, ExitRefused when it would not, and ExitError
        /// when the file does not exist.
        /// </summary>
        public static int VerifyOnly(string file, string expectedSha, Action<string> say)
        {
            if (!File.Exists(file))
            {
                say("no such file: " + file);
                return ExitError;
            }
            // Only Sha256 is set, because Verify reads no other manifest field.
            Manifest m = new Manifest { Sha256 = expectedSha ?? "" };
            // Given no manifest value, trust the file's own digest as the
            // expectation: then this reduces to the signature checks.
            if (m.Sha256.Length == 0)
            {
                say("sha256          : not supplied, skipping the hash check");
                m.Sha256 = Sha256File(file);
            }
            bool ok = Verify(file, m, say);
            say(ok ? "VERDICT         : would install" : "VERDICT         : REFUSED");
            return ok ? ExitUpToDate : ExitRefused;
        }

        /// <summary>
        /// Runs three checks in order and stops at the first refusal: the digest against the
        /// manifest, Windows trust of the signature, and the signer's identity against the
        /// installed component's signer. Each refusal is logged with its reason and returns false.
        /// </summary>
        static bool Verify(string file, Manifest m, Action<string> say)
        {
            // 1. The bytes must be the bytes that were published.
            string actual = Sha256File(file);
            // Sha256File returns uppercase hex with no dashes, so dashes are removed from the
            // manifest value and case is ignored. Both AB-CD and abcd forms of the same digest
            // match.
            if (!string.Equals(actual, m.Sha256.Replace("-", ""), StringComparison.OrdinalIgnoreCase))
            {
                say("verify          : REFUSED -- sha256 mismatch");
                say("                  expected " + m.Sha256);
                say("                  actual   " + actual);
                return false;
            }
            say("sha256          : matches the manifest");

            // 2. Windows must trust the signature.
            if (!WinVerifyTrustOk(file))
            {
                say("verify          : REFUSED -- Windows does not trust this file's signature");
                return false;
            }
            say("signature       : valid according to Windows");

            // 3. The signer must be the publisher of the installed product.
            PublisherIdentity installedPublisher;
            try { string signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file)).Thumbprint; }
            catch (Exception ex)
            {
                say("verify          : REFUSED -- could not read the signer (" + ex.Message + ")");
                return false;
            }
            // With no installed component to read a signer from there is nothing to compare, so a
            // machine without the audio component installed refuses every update.
            installedPublisher = InstalledPublisher();
            if (installedPublisher == null)
            {
                say("verify          : REFUSED -- this machine has no recorded publisher to compare against");
                return false;
            }
            PublisherIdentity offeredPublisher;
            // Building the offered identity runs IsVouched on the signer's chain, which may go
            // online to check revocation.
            try { offeredPublisher = PublisherIdentity.Of(new X509Certificate2(X509Certificate.CreateFromSignedFile(file))); }
            catch (Exception ex)
            {
                say("verify          : REFUSED -- could not read the signer (" + ex.Message + ")");
                return false;
            }

            string why;
            if (!IdentityMatches(installedPublisher, offeredPublisher, out why))
            {
                say("verify          : REFUSED -- " + why);
                say("                  installed " + (installedPublisher == null ? null : installedPublisher.ToString()));
                say("                  offered   " + (offeredPublisher == null ? null : offeredPublisher.ToString()));
                return false;
            }
            // why names the rule IdentityMatches applied, so the log shows whether an identical or
            // a renewed certificate was accepted.
            say("publisher       : " + why);
            return true;
        }

        /// <summary>
        /// Whether a certificate is part of a chain some authority vouched for.
        ///
        /// A certificate that issued itself, or a chain that builds with
        /// exactly ONE element, is the certificate vouching for itself and
        /// does not count.
        /// </summary>
        static bool IsVouched(X509Certificate2 cert)
        {
            // Any exception, for example from a malformed certificate or a failed chain build,
            // counts as not vouched.
            try
            {
                if (string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase))
                    return false;
                using (X509Chain chain = new X509Chain())
                {
                    // Revocation is checked online for every element except the root. The flags
                    // let an unknown revocation status pass instead of failing the build.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                    chain.ChainPolicy.VerificationFlags =
                        X509VerificationFlags.IgnoreEndRevocationUnknown
                        | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
                        | X509VerificationFlags.IgnoreRootRevocationUnknown;
                    if (!chain.Build(cert)) return false;
                    // A certificate trusted directly as its own root builds a one-element chain
                    // and is rejected here, even though Build succeeded.
                    if (chain.ChainElements.Count < 2) return false; // self-vouched

                    // The OS already decided this chain is good when Build
                    // returned true; what is checked here is only that more
                    // than one certificate was involved at all.
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Decide whether an update is signed by the same product publisher.
        ///
        /// CA-issued publishers accept a renewed certificate of the same
        /// organisation; unvouched publishers accept an exact thumbprint only.
        /// </summary>
        internal static bool IdentityMatches(PublisherIdentity installed, PublisherIdentity offered, out string why)
        {
            if (installed == null || offered == null)
            {
                why = "no publisher to compare";
                return false;
            }

            // Example: an installed CA-issued signer with organisation X accepts an offered
            // CA-issued certificate with organisation X and a new thumbprint as a renewal. It
            // refuses an unvouched certificate with organisation X. An installed unvouched signer
            // accepts nothing but its own thumbprint.
            if (!installed.Vouched)
            {
                if (string.Equals(installed.Thumbprint, offered.Thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    why = "same certificate as the installed product";
                    return true;
                }
                why = "signed by a different certificate, and the installed publisher is not vouched for by any authority, so only an exact match is accepted";
                return false;
            }

            // An identical thumbprint passes before the offered Vouched flag is checked, so the
            // same certificate is accepted even if its chain no longer builds.
            if (string.Equals(installed.Thumbprint, offered.Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                why = "same certificate as the installed product";
                return true;
            }

            // Product owned by an authority. The offered artifact must still
            // be vouched for AND carry the same O= - otherwise any CA would
            // become an update identity.
            if (!offered.Vouched)
            {
                why = "signed by a certificate no authority vouches for; the installed product is CA-issued";
                return false;
            }
            // Empty organisations are refused instead of compared, because two empty strings would
            // otherwise count as equal.
            if (installed.Organisation.Length == 0 || offered.Organisation.Length == 0)
            {
                why = "one of the certificates names no organisation, so they cannot be compared";
                return false;
            }
            if (!string.Equals(installed.Organisation, offered.Organisation, StringComparison.OrdinalIgnoreCase))
            {
                why = "a different organisation (" + offered.Organisation + ")";
                return false;
            }
            why = "renewed certificate, same organisation (" + offered.Organisation + ")";
            return true;
        }

        /// <summary>
        /// Publisher of the installed audio component, read from its signed file.
        /// </summary>
        static PublisherIdentity InstalledPublisher()
        {
            // Status.ApoComInstalled supplies the registered file path. Any failure, such as a
            // file that carries no signature, returns null.
            try
            {
                string comPath;
                if (!Status.ApoComInstalled(out comPath) || !File.Exists(comPath))
                    return null;
                return PublisherIdentity.Of(new X509Certificate2(
                    X509Certificate.CreateFromSignedFile(comPath)));
            }
            catch { return null; }
        }

        /// <summary>
        /// A field read out of an X.500 Distinguished Name.
        ///
        /// The DN is an ordered list of components, and several of them can
        /// carry the same key; the first match is returned.
        /// </summary>
        internal static string DnField(string dn, string key)
        {
            // Example: for CN=Build, O="Widgets, Inc.", C=US and key O, the quoted comma is kept
            // and the quotes are dropped, so Widgets, Inc. is returned. A backslash keeps the next
            // character as literal text, so O=A\, B gives A, B. A null or empty input returns
            // empty.
            if (string.IsNullOrEmpty(dn) || string.IsNullOrEmpty(key)) return "";
            // Split into pairs: commas separate components, unless quoted
            // or escaped with a backslash.
            List<string> pairs = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < dn.Length; i++)
            {
                char c = dn[i];
                // A backslash at the very end has no following character, so it falls through and
                // is appended as itself.
                if (c == '\\' && i + 1 < dn.Length) { cur.Append(dn[i + 1]); i++; continue; }
                if (c == '"') { quoted = !quoted; continue; }
                if (c == ',' && !quoted) { pairs.Add(cur.ToString()); cur.Length = 0; continue; }
                cur.Append(c);
            }
            // The last component has no trailing comma, so it is added after the loop.
            pairs.Add(cur.ToString());
            foreach (string raw in pairs)
            {
                string pair = raw.Trim();
                int eq = pair.IndexOf('=');
                // eq of 0 means an empty key and -1 means no '=' at all; both kinds of component
                // are skipped.
                if (eq <= 0) continue;
                if (!string.Equals(pair.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    continue;
                return pair.Substring(eq + 1).Trim();
            }
            return "";
        }

        /// <summary>
        /// What matters about a certificate, rather than its whole subject line.
        ///
        /// A renewal produces a different thumbprint and subject string for
        /// the same publisher, so these fields are compared instead.
        /// </summary>
        internal sealed class PublisherIdentity
        {
            /// <summary>
            /// Thumbprint, plus O= and CN= from the subject, plus whether IsVouched accepted the
            /// chain. IdentityMatches compares the thumbprint, organisation and Vouched flag, but
            /// not CommonName.
            /// </summary>
            public string Thumbprint = "";
            public string Organisation = "";
            public string CommonName = "";
            public bool Vouched;

            public static PublisherIdentity Of(X509Certificate2 cert)
            {
                return new PublisherIdentity
                {
                    Thumbprint   = cert.Thumbprint ?? "",
                    Organisation = DnField(cert.Subject, "O"),
                    CommonName   = DnField(cert.Subject, "CN"),
                    Vouched      = IsVouched(cert)
                };
            }

            /// <summary>
            /// Used in the log lines Verify writes when the installed and offered identities do not
            /// match.
            /// </summary>
            public override string ToString()
            {
                return (Vouched ? "CA-issued" : "unvouched")
                    + "  O=" + (Organisation.Length > 0 ? Organisation : "(none)")
                    + "  " + Thumbprint;
            }
        }

        /// <summary>
        /// Hashes the whole file as a stream and returns 64 uppercase hex characters with no
        /// separators, the form Verify compares against.
        /// </summary>
        static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }

        /// <summary>
        /// Builds WINTRUST_FILE_INFO and WINTRUST_DATA in unmanaged memory and points the data at
        /// the file info. It then asks Windows to verify the file with no UI and with revocation
        /// checked across the chain. Any non-zero result or any exception means not trusted.
        /// </summary>
        static bool WinVerifyTrustOk(string file)
        {
            // WINTRUST_ACTION_GENERIC_VERIFY_V2
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                pcwszFilePath = file,
                hFile = IntPtr.Zero,
                pgKnownSubject = IntPtr.Zero
            };

            WINTRUST_DATA data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                dwUIChoice = 2,  // WTD_UI_NONE
                fdwRevocationChecks = 1,  // WTD_REVOKE_WHOLECHAIN
                dwUnionChoice = 1,  // WTD_CHOICE_FILE
                pFile = IntPtr.Zero, // set below
                dwStateAction = 0,  // WTD_STATEACTION_IGNORE
                dwProvFlags = 0x00000040  // WTD_REVOCATION_CHECK_CHAIN
            };

            // Both blocks must stay allocated until WinVerifyTrust returns, because data.pFile
            // holds a raw pointer into the first. The finally frees whichever blocks were
            // allocated.
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                // pFile can only be set after the file info has been copied out, which is why the
                // initialiser leaves it zero.
                data.pFile = fileInfoPtr;

                dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(data, dataPtr, false);

                int r = WinVerifyTrust(IntPtr.Zero, action, dataPtr);
                return r == 0;
            }
            catch { return false; }
            finally
            {
                if (fileInfoPtr != IntPtr.Zero) Marshal.FreeHGlobal(fileInfoPtr);
                if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
            }
        }

        /// <summary>
        /// What the audio component's log says about it since an update.
        /// </summary>
        internal enum ApoHealth { NoEvidence, Healthy, Failed }

        /// <summary>
        /// Reads the shared log for load results written at or after
        /// <paramref name="sinceLocal"/>; the last one found wins.
        ///
        /// Timestamps are taken as written, in local time.
        /// </summary>
        internal static ApoHealth ApoHealthSince(string logPath, DateTime sinceLocal)
        {
            // Every line is scanned to the end, so the last matching line written decides the
            // result. Example: since 10:00, lines at 09:59 FAILED, 10:05 OK and 10:30 LOAD FAILED
            // give Failed; without the 10:30 line the result is Healthy. A missing file or any
            // read error gives NoEvidence.
            ApoHealth result = ApoHealth.NoEvidence;
            try
            {
                if (!File.Exists(logPath)) return ApoHealth.NoEvidence;
                // Shared read, write and delete access lets the log be read while another process
                // still has it open for writing.
                using (FileStream fs = new FileStream(logPath, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader rd = new StreamReader(fs, Encoding.ASCII))
                {
                    string line;
                    while ((line = rd.ReadLine()) != null)
                    {
                        bool ok = line.IndexOf("df.dll loaded OK", StringComparison.Ordinal) >= 0;
                        bool fail = line.IndexOf("df.dll LOAD FAILED", StringComparison.Ordinal) >= 0;
                        if (!ok && !fail) continue;
                        DateTime when;
                        if (!TryParseLogTime(line, out when)) continue;
                        // Lines stamped before the probation start belong to the earlier build and
                        // are ignored.
                        if (when < sinceLocal) continue;
                        result = fail ? ApoHealth.Failed : ApoHealth.Healthy;
                    }
                }
            }
            catch
            {
                return ApoHealth.NoEvidence;
            }
            return result;
        }

        /// <summary>
        /// The first 23 characters must be exactly the timestamp. A shorter line or any other
        /// layout returns false, and ApoHealthSince skips that line. The parsed value has
        /// unspecified kind and is compared directly with the local probation start.
        /// </summary>
        internal static bool TryParseLogTime(string line, out DateTime when)
        {
            when = default(DateTime);
            if (string.IsNullOrEmpty(line) || line.Length < 23) return false;
            // "yyyy-MM-dd HH:mm:ss.fff"
            return DateTime.TryParseExact(line.Substring(0, 23), "yyyy-MM-dd HH:mm:ss.fff",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out when);
        }

        /// <summary>
        /// Decides what an update in probation has earned, and acts on it.
        ///
        /// Returns an exit code to end the run with, or null to continue
        /// normal processing. A manifest fetch happens inside the failure
        /// branch alone, so a healthy machine never touches the network for this.
        /// </summary>
        static int? ResolveProbation(Action<string> say)
        {
            // Run writes both values together after a successful install. If either one is
            // missing, there is no probation and normal processing continues.
            string probationVersion = ReadString("UpdateProbationVersion");
            string probationSinceText = ReadString("UpdateProbationSinceUtc");
            if (probationVersion.Length == 0 || probationSinceText.Length == 0)
                return null;

            DateTime probationSince;
            // RoundtripKind keeps the UTC kind from the "o" format, so ToLocalTime below converts
            // it into the log's local clock.
            if (!DateTime.TryParse(probationSinceText, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out probationSince))
            {
                say("probation       : unreadable start time -- clearing");
                ClearProbation();
                return null;
            }

            // Example: a probation that started at 08:00 UTC on a UTC+2 machine only counts log
            // lines stamped 10:00 local time or later.
            ApoHealth health = ApoHealthSince("C:\\ProgramData\\MuteX\\MuteX.log", probationSince.ToLocalTime());
            say("probation       : on " + probationVersion + " since " + probationSince.ToString("u")
                + " -- APO health: " + health.ToString());

            if (health == ApoHealth.Healthy)
            {
                // The code that was just put in place has been seen to load.
                say("probation       : cleared, the audio component loaded after the update");
                ClearProbation();
                return null;
            }

            if (health == ApoHealth.Failed)
            {
                say("probation       : THE AUDIO COMPONENT DID NOT LOAD AFTER THIS UPDATE");
                // The rollback target comes from the manifest the server publishes now, not from
                // UpdateProbationPreviousVersion.
                Manifest m = FetchManifest(say);
                if (m == null)
                {
                    say("rollback        : cannot reach the server to fetch a previous build");
                    return ExitNoServer;
                }
                return Rollback(m, "df.dll did not load after updating to " + probationVersion, say);
            }

            // No answer either way: the audio component may simply not be
            // loaded anywhere. After the probation period, record the version
            // and stop watching.
            if ((DateTime.UtcNow - probationSince).TotalDays > ProbationDays)
            {
                say("probation       : " + ProbationDays + " days with no word from the audio component either way -- clearing without a verdict");
                WriteString("LastProbationUnresolved", probationVersion);
                ClearProbation();
            }
            else
            {
                say("probation       : no audio yet since the update -- still watching");
            }
            return null;
        }

        /// <summary>
        /// Removes all three probation values so the next ResolveProbation returns null at once. A
        /// value that is already missing is not an error.
        /// </summary>
        static void ClearProbation()
        {
            DeleteValue("UpdateProbationVersion");
            DeleteValue("UpdateProbationSinceUtc");
            DeleteValue("UpdateProbationPreviousVersion");
        }

        /// <summary>
        /// Installs the previous build and pins this machine there.
        ///
        /// A machine that tried again the next time would keep coming back
        /// to the build that just failed.
        /// </summary>
        static int Rollback(Manifest m, string reason, Action<string> say)
        {
            // With no build to return to, the machine is still pinned so it stops retrying the
            // failed build, and the run ends as ExitError rather than ExitRolledBack.
            if (!m.HasRollback)
            {
                say("rollback        : the manifest names no previous build to return to");
                say("                  PINNING this machine so it stops trying.");
                PinWithReason(reason + "; no rollback build published");
                return ExitError;
            }

            say("rollback        : returning to " + m.RollbackVersion);
            say("reason          : " + reason);

            Manifest back = m.AsRollback();
            // The rollback build goes through the same download and full verification as an
            // update, including the signer check against the installed component.
            string file = Download(back, say);
            if (file == null)
            {
                say("rollback        : the previous build could not be downloaded");
                PinWithReason(reason + "; rollback download failed");
                return ExitNoServer;
            }

            try
            {
                if (!Verify(file, back, say))
                {
                    say("rollback        : REFUSED -- the previous build did not verify");
                    PinWithReason(reason + "; rollback build failed verification");
                    return ExitRefused;
                }

                int exit = RunInstaller(file);
                say("installer exit  : " + exit);
                if (exit != 0)
                {
                    say("rollback        : the previous build would not install");
                    PinWithReason(reason + "; rollback install failed with " + exit);
                    return ExitError;
                }

                // History values are written only after a zero exit code. ClearProbation runs here
                // so the next run does not judge the rolled-back build by the failed update's
                // probation.
                WriteString("LastRollbackToVersion", m.RollbackVersion);
                WriteString("LastRollbackUtc", DateTime.UtcNow.ToString("o",
                    CultureInfo.InvariantCulture));
                WriteString("LastRollbackReason", reason);
                ClearProbation();
                PinWithReason(reason);

                say("result          : rolled back to " + m.RollbackVersion + " and pinned");
                return ExitRolledBack;
            }
            finally
            {
                try { File.Delete(file); } catch { }
            }
        }

        /// <summary>
        /// A stored 1 makes every later Run return ExitDeferred before fetching a manifest. The
        /// reason and time are written for inspection, and a failed registry write is silently
        /// skipped.
        /// </summary>
        static void PinWithReason(string reason)
        {
            WriteDword("UpdatePinned", 1);
            WriteString("UpdatePinnedReason", reason);
            WriteString("UpdatePinnedUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// True when a recent audio stream was seen, or when that cannot be read.
        /// </summary>
        static bool AudioIsActive(Action<string> say)
        {
            // No inference or a stale reading means no recent audio, so the update may go ahead.
            // An exception while reading is treated as audio in use, so the update is deferred.
            try
            {
                PumpReading r = PumpReading.Read();
                if (!r.HasInference) return false;
                if (r.Stale) return false;
                say("audio           : a stream was active at " + r.When.ToString("HH:mm:ss"));
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Optional policy: only perform the in-place update inside an agreed hours window.
        ///
        /// Window is HKLM DWORD UpdateWindowFromHour / UpdateWindowToHour, both present =
        /// restrict to [from, to) local time (wrapping midnight if from > to); absent or
        /// equal = always allowed. A refused update is deferred.
        /// </summary>
        static bool WithinInstallWindow(Action<string> say)
        {
            // ReadDword gives -1 for a missing value, so either value missing disables the window.
            // Example: from 22 to 6 allows hours 22, 23 and 0 to 5; from 2 to 5 allows hours 2, 3
            // and 4.
            int from = ReadDword("UpdateWindowFromHour");
            int to = ReadDword("UpdateWindowToHour");
            if (from < 0 || to < 0 || from == to)
                return true; // no window configured
            int h = DateTime.Now.Hour;
            bool allowed = from < to
                ? (h >= from && h < to)
                : (h >= from || h < to); // wraps midnight (e.g. 22..6)
            if (!allowed)
                say(String.Format("window          : updates only between {0:00}:00 and {1:00}:00 (now {2:00}:00)",
                    from, to, h));
            return allowed;
        }

        static string InstalledVersion()
        {
            try
            {
                // A missing key, a non-string value or an error returns empty. Run shows that as
                // unknown, and CompareVersions treats it as older than any version.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(UninstallKey))
                {
                    string v = k == null ? null : k.GetValue("DisplayVersion") as string;
                    if (!String.IsNullOrEmpty(v)) return v;
                }
            }
            catch { }
            return "";
        }

        /// <returns>negative, zero or positive in the usual sense</returns>
        static int CompareVersions(string left, string right)
        {
            // An empty right side makes left newer even when left is also empty, because this test
            // comes first.
            if (String.IsNullOrEmpty(right)) return 1;
            if (String.IsNullOrEmpty(left)) return -1;
            string[] a = left.Split('.');
            string[] b = right.Split('.');
            // Parts are compared as numbers, not text, and a missing part counts as 0. For
            // example, 2.10 against 2.9 gives 1, and 1.0.0 against 1 gives 0.
            int n = Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < a.Length ? ToInt(a[i]) : 0;
                int y = i < b.Length ? ToInt(b[i]) : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        static int ToInt(string s)
        {
            int v;
            // Keeps only the digits before parsing, so 3-beta gives 3, rc1 gives 1 and 12b3 gives
            // 123. A part with no digits, or one too large for int, gives 0.
            return Int32.TryParse(new string(Array.FindAll(s.ToCharArray(), Char.IsDigit)), out v) ? v : 0;
        }

        /// <summary>
        /// Starts the installer directly, without a shell and with no window, passing quiet and
        /// no-restart switches. It waits up to 900,000 ms (15 minutes); a process still running
        /// then yields -1 and is left running.
        /// </summary>
        static int RunInstaller(string file)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = file;
            psi.Arguments = "/quiet /norestart";
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit(900000);
                return p.HasExited ? p.ExitCode : -1;
            }
        }

        /// <summary>
        /// Returns the value only when it is stored as a DWORD, which arrives as a boxed int. A
        /// missing key or value, another type, or an error gives -1, which callers read as unset.
        /// </summary>
        static int ReadDword(string name)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ApoKey))
                {
                    object v = k == null ? null : k.GetValue(name);
                    return (v is int) ? (int)v : -1;
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Opens the key for writing. If the key is missing or access is denied, nothing is written
        /// and no error is raised, so state such as the pin may not persist without elevation.
        /// </summary>
        static void WriteString(string name, string value)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ApoKey, true))
                {
                    if (k != null) k.SetValue(name, value, RegistryValueKind.String);
                }
            }
            catch { }
        }

        /// <summary>
        /// A missing key, a missing value, a non-string value or an error each return an empty
        /// string.
        /// </summary>
        static string ReadString(string name)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ApoKey))
                {
                    return (k == null ? null : k.GetValue(name)) as string ?? "";
                }
            }
            catch { return ""; }
        }

        static void WriteDword(string name, int value)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ApoKey, true))
                {
                    if (k != null) k.SetValue(name, value, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Passing false makes a missing value a no-op instead of an exception.
        /// </summary>
        static void DeleteValue(string name)
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ApoKey, true))
                {
                    if (k != null) k.DeleteValue(name, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Managed mirror of the native WINTRUST_DATA layout. Field order and sizes must match it,
        /// because StructureToPtr copies this struct into unmanaged memory in that layout.
        /// </summary>
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
        }

        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            /// <summary>
            /// The path is marshalled as a pointer to a UTF-16 string, matching the native field
            /// that WinVerifyTrust reads.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }
    }
}
