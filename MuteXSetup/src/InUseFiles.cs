using System;
using System.IO;
using System.IO.Compression;

namespace MuteXSetup
{
    /// <summary>
    /// Replaces files that may be running (the control panel, the tray): Windows lets a file in
    /// use be renamed but not overwritten, so it is set aside and the new one written in its
    /// place. What was set aside is removed by the next install's sweep.
    /// </summary>
    internal static class InUseFiles
    {
        const string Aside = ".old-";

        public static void SweepOld(string dir)
        {
            if (!Directory.Exists(dir)) return;
            foreach (string f in Directory.GetFiles(dir, "*" + Aside + "*", SearchOption.AllDirectories))
                try { File.Delete(f); } catch { /* still in use: the next sweep */ }
        }

        public static void Extract(ZipArchiveEntry entry, string target)
        {
            try { entry.ExtractToFile(target, true); }
            catch (IOException)
            {
                File.Move(target, target + Aside + Guid.NewGuid().ToString("N"));
                entry.ExtractToFile(target, false);
            }
        }
    }
}
