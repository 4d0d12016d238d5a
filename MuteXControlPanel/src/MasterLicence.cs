using System;
using System.Security.Cryptography;
using System.Text;

namespace MuteXControlPanel
{
    /// <summary>
    /// The support and demonstration key. Only its SHA-256 digest is held here, so the key
    /// itself cannot be read out of the program.
    /// </summary>
    internal static class MasterLicence
    {
        const string Digest = "4ADF1D38317F635BECF21CF2AAB9CB22C3F6319A1AA55E79B8FC1B7A4E8829D3";

        public static bool IsMaster(string key)
        {
            string k = LicenseStore.Normalise(key);
            if (k.Length == 0) return false;
            using (var sha = SHA256.Create())
                return string.Equals(BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(k))).Replace("-", ""),
                    Digest, StringComparison.OrdinalIgnoreCase);
        }
    }
}
