using System;
using System.Reflection;
using Microsoft.Win32;

namespace MuteXSetup
{
    internal static class Product
    {
        public const string Name        = "MuteX";
        public const string FullName    = "MuteX Noise Suppression";
        public const string Publisher   = "Cyvotra Communications Limited";

        // the version tracks the assembly
        public static readonly string Version = ReadOwnVersion();

        // the product these installers replace
        public const string OtherRegKey   = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\klearit";
        public const string OtherName     = "klearit";

        // the uninstall registry key. It is a fixed string so a later version
        // finds the earlier install.
        public const string RegKey  = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MuteX";
        
        // the step the uninstaller runs
        public const string UninstallStep = "Uninstall-MuteX.ps1";

        // where support questions go
        public const string SupportEmail = "support@vendor.example";

        // the filename the built setup must be called
        public const string SetupFileName = "MuteX-Setup.exe";

        public static string DefaultDir
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Name);
            }
        }

        // read the version straight from this assembly; if it cannot be read
        // the fallback is returned.
        private static string ReadOwnVersion()
        {
            try
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null)
                {
                    // Revision is dropped, so two builds differing only in revision compare as
                    // equal.
                    return v.Major + "." + v.Minor + "." + v.Build;
                }
            }
            catch
            {
                // fall through to the fallback
            }
            return "1.0.0";
        }

        public static bool OtherBrandInstalled()
        {
            try
            {
                // The 64-bit view keeps a 32-bit setup process from being redirected to the
                // WOW6432Node copy of the key.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(OtherRegKey))
                {
                    // Only the key's presence counts, and any failure to open it reports "not
                    // installed".
                    return key != null;
                }
            }
            catch { return false; }
        }

        // The version recorded by an earlier install of THIS product, or "". An
        // empty return is the ordinary first-install case and must be treated as
        // "not installed", never as an error.
        public static string InstalledVersion()
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(RegKey))
                {
                    if (key == null)
                    {
                        return "";
                    }

                    object v = key.GetValue("DisplayVersion");
                    // A DisplayVersion stored as a non-string type becomes "" here instead of
                    // throwing.
                    string s = v as string;
                    return string.IsNullOrEmpty(s) ? "" : s.Trim();
                }
            }
            catch
            {
                return "";
            }
        }

        // -1 when the version being installed is older than the one on the
        // machine, 0 when they match, 1 when it is newer, null when there is
        // nothing installed or the stored value will not parse.
        //
        // Parsing is done with System.Version on both sides so a malformed
        // registry value degrades to "unknown" rather than to a wrong answer.
        public static int? CompareToInstalled()
        {
            string installed = InstalledVersion();
            // InstalledVersion never returns null, so reading Length cannot throw.
            if (installed.Length == 0)
            {
                return null;
            }

            try
            {
                // This product's version goes first, so a positive result means the one being
                // installed is newer.
                return System.Version.Parse(Normalise(Version))
                    .CompareTo(System.Version.Parse(Normalise(installed)));
            }
            catch
            {
                return null;
            }
        }

        // System.Version needs two to four numeric components. Reading stops
        // at the first non-numeric segment, and missing components are padded
        // with zeros.
        private static string Normalise(string v)
        {
            System.Collections.Generic.List<string> parts =
                new System.Collections.Generic.List<string>();

            foreach (string raw in v.Split('.'))
            {
                int n;
                // Negative numbers pass TryParse but System.Version rejects them, so the
                // comparison then returns null. Example: "2.5-beta.1" stops at "5-beta" and
                // becomes "2.0"; an empty string becomes "0.0".
                if (!int.TryParse(raw.Trim(), out n))
                {
                    break;
                }
                // Rebuilding from the parsed int drops spaces and leading zeros, so " 07" becomes
                // "7".
                parts.Add(n.ToString());
                if (parts.Count == 4)
                {
                    break;
                }
            }

            // Padding stops at two parts, so an installed "1.2" parses with no build number and
            // compares older than this product's three-part "1.2.0".
            while (parts.Count < 2)
            {
                parts.Add("0");
            }

            return string.Join(".", parts.ToArray());
        }
    }
}
