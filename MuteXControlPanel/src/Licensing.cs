using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MuteXControlPanel
{
    /// <summary>
    /// The machine's identity and the seat file: a customer's list of sign-ins, each a user ID
    /// and the SHA-256 of its password.
    /// </summary>
    internal static class Licensing
    {
        public const string BundlePath = @"C:\ProgramData\MuteX\seats.dat";

        /// <summary>The seat signed in on this machine. Written before elevation, so it is a plain file.</summary>
        public const string ActivationPath = @"C:\ProgramData\MuteX\seat-activation.dat";

        /// <summary>Windows' own id of this installation. Throws when it cannot be read.</summary>
        public static string GetMachineId()
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string id = k == null ? null : k.GetValue("MachineGuid") as string;
                if (string.IsNullOrEmpty(id))
                    throw new InvalidOperationException("This computer's MachineGuid could not be read.");
                return id;
            }
        }

        /// <summary>
        /// Lines "Customer: name", "Expires: yyyy-MM-dd" and "Seat: id sha256-of-password".
        /// Never throws: a file that cannot be used comes back not Usable.
        /// </summary>
        public static SeatBundle LoadBundle()
        {
            var b = new SeatBundle();
            string[] lines;
            try
            {
                if (!File.Exists(BundlePath)) { b.Detail = "No seat file was found at " + BundlePath + "."; return b; }
                lines = File.ReadAllLines(BundlePath);
            }
            catch (Exception ex) { b.Detail = "The seat file could not be read: " + ex.Message; return b; }

            foreach (string line in lines)
            {
                int i = line.IndexOf(':');
                if (i <= 0) continue;
                string k = line.Substring(0, i).Trim();
                string v = line.Substring(i + 1).Trim();
                if (k.Equals("Customer", StringComparison.OrdinalIgnoreCase)) b.Customer = v;
                else if (k.Equals("Expires", StringComparison.OrdinalIgnoreCase))
                {
                    DateTime d;
                    if (DateTime.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d))
                        b.ExpiresUtc = d;
                }
                else if (k.Equals("Seat", StringComparison.OrdinalIgnoreCase))
                {
                    string[] p = v.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 2) b.Seats.Add(new Seat { Id = p[0], PasswordHash = p[1] });
                }
            }

            if (b.Seats.Count == 0) { b.Detail = "The seat file lists no seats."; return b; }
            if (b.ExpiresUtc.HasValue && DateTime.UtcNow.Date > b.ExpiresUtc.Value.Date)
            {
                b.Detail = "The seat licence" + (b.Customer.Length > 0 ? " for " + b.Customer : "") +
                           " expired on " + b.ExpiresUtc.Value.ToString("d MMM yyyy") + ".";
                return b;
            }
            b.Usable = true;
            return b;
        }

        public static bool TryLogin(SeatBundle bundle, string id, string password, out string err)
        {
            err = "";
            if (bundle == null || !bundle.Usable) { err = bundle == null ? "No seat file." : bundle.Detail; return false; }
            id = (id ?? "").Trim();
            if (id.Length == 0 || string.IsNullOrEmpty(password)) { err = "Enter your user ID and password."; return false; }

            Seat seat = bundle.Seats.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
            string hash;
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "");
            // One message for an unknown ID and a wrong password, so neither can be probed.
            if (seat == null || !string.Equals(seat.PasswordHash, hash, StringComparison.OrdinalIgnoreCase))
            {
                err = "That user ID or password is not correct.";
                return false;
            }
            return true;
        }

        /// <returns>The seat signed in on this machine, or null when there is none.</returns>
        public static string ReadActivatedSeat()
        {
            try
            {
                if (!File.Exists(ActivationPath)) return null;
                string s = File.ReadAllText(ActivationPath).Trim();
                return s.Length > 0 ? s : null;
            }
            catch { return null; }
        }

        public static void WriteActivation(string seatId)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ActivationPath));
                File.WriteAllText(ActivationPath, seatId);
            }
            catch { /* the sign-in still holds for this session */ }
        }
    }
}
