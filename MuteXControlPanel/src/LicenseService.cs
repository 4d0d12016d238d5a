using System;
using System.Threading;

namespace MuteXControlPanel
{
    /// <summary>
    /// Glue between the server-side licence system and the UI: decides what to show, runs
    /// activation, and keeps a background re-check going so the 7-day grace counts down for
    /// a machine that has lost sight of the licence server.
    /// </summary>
    internal static class LicenseService
    {
        public const bool RequireLicenceKey = true;

        static readonly TimeSpan RecheckInterval = TimeSpan.FromHours(6);
        static readonly object Sync = new object();

        // Updated by every API call so the UI can show an honest "could not reach server"
        // instead of pretending the status is definitive.
        static bool _lastReachable = true;

        /// <summary>Current state from disk and the clock. Cheap and side-effect free.</summary>
        public static LicenseSnapshot Evaluate()
        {
            var rec  = LicenseStore.Load();
            var snap = new LicenseSnapshot { Record = rec };

            // Master licence: always active, never consults the server, never held to grace.
            // This is how support/demo access works without ever selling the key as a seat.
            if (rec.IsActivated && MasterLicence.IsMaster(rec.LicenseKey))
            {
                snap.Decision = new LicenseDecision
                {
                    Verdict           = LicenseVerdict.Active,
                    SuppressionAllowed = true,
                    Headline          = "Licensed",
                    Detail            = "Cyvotra master licence -- this installation is covered for support and demonstration and does not use a customer seat.",
                };
                return snap;
            }

            snap.Decision = LicensePolicy.Decide(rec.IsActivated, rec.LastStatus, rec.LastGoodCheckUtc, rec.ExpiryUtc, DateTime.UtcNow);

            lock (Sync) snap.ServerReachable = _lastReachable;
            return snap;
        }

        /// <summary>
        /// Apply the current decision to the machine through the licence gate. Any error from
        /// the gate is reported in the returned snapshot.
        /// </summary>
        public static LicenseSnapshot ApplyCurrent()
        {
            // Evaluate already sets ServerReachable on every path except the master licence, so
            // this line only adds the reachability flag for that path.
            var snap = Evaluate();
            lock (Sync) snap.ServerReachable = _lastReachable;

            // Legacy mode with suppression allowed: the seat machinery does not run at all.
            if (snap.LegacySeatMode && snap.Decision.SuppressionAllowed)
                return snap;

            // Seat mode: apply the decision. If we are already past grace with no network,
            // this is what removes the effect.
            bool changed; string err;
            // The gate runs even when suppression is allowed, so a decision that has changed is
            // applied right away. A gate failure is reported through GateError and never thrown.
            if (!LicenseGate.Apply(snap.Decision, out changed, out err))
                snap.GateError = err;
            return snap;
        }

        /// <summary>
        /// Activate this machine against the licence server. Returns the snapshot to show.
        /// On error the previous licence is untouched.
        /// </summary>
        public static LicenseSnapshot Activate(string typedKey, out string error)
        {
            error = "";
            // Normalise turns null into an empty string, so the length check that follows also
            // rejects a null key.
            var key = LicenseStore.Normalise(typedKey);
            if (key.Length == 0) { error = "Enter the licence key you were given."; return Evaluate(); }

            // The master licence enters here exactly like a customer key. It never goes to
            // the server; it is stored on this computer and from here on behaves like a
            // seat that needs no server at all.
            if (MasterLicence.IsMaster(key))
            {
                // The master key stays local. Its record has no expiry, so Decide never refuses it
                // for being past a date, and Evaluate returns before Decide is called for it
                // anyway.
                if (!LicenseStore.Save(new LicenseRecord
                {
                    LicenseKey      = key,
                    CompanyName     = "Cyvotra master licence",
                    ExpiryDate      = "",
                    LastStatus      = LicenseStatus.Active,
                    LastGoodCheckUtc = DateTime.UtcNow,
                    ActivatedUtc    = DateTime.UtcNow,
                }))
                {
                    error = "The master licence was accepted, but it could not be saved on this computer. Run MuteX as an administrator and try again.";
                    return Evaluate();
                }
                Log("MASTER LICENCE activated on this machine (" + Environment.MachineName + ")");
                return ApplyCurrent();
            }

            var machineId = Licensing.GetMachineId();
            var resp = LicenseApi.Activate(key, machineId, Environment.MachineName);

            // The flag is written before the result is checked, so a failed activation still
            // updates what the UI reports about reaching the server.
            lock (Sync) _lastReachable = resp.Reachable;

            if (!resp.Reachable)
            {
                error = "The licence server could not be reached. Check this computer's internet connection and try again.";
                return Evaluate();
            }
            // An HTTP 200 carrying status "error" is also treated as a failure, so nothing is
            // saved in that case.
            if (resp.HttpStatus != 200 || resp.Status == LicenseStatus.Error)
            {
                error = DescribeActivationFailure(resp);
                return Evaluate();
            }

            if (!LicenseStore.Save(new LicenseRecord
            {
                LicenseKey      = key,
                CompanyName     = resp.CompanyName,
                ExpiryDate      = resp.ExpiryDate,
                // Only ever store an authoritative status; anything else is recorded as active.
                LastStatus      = LicenseStatus.IsAuthoritative(resp.Status) ? resp.Status : LicenseStatus.Active,
                LastGoodCheckUtc = DateTime.UtcNow,
                ActivatedUtc    = DateTime.UtcNow,
            }))
            {
                error = "The licence was accepted, but it could not be saved on this computer. " +
                        "Run MuteX as an administrator and activate again.";
                return Evaluate();
            }

            Log("licence activated: " + Mask(key) + (resp.ExpiryDate.Length > 0 ? " (expires " + resp.ExpiryDate + ")" : ""));
            // The extra check runs at once after saving. Its result is ignored here, because the
            // saved record already holds a fresh LastGoodCheckUtc.
            Refresh();
            return ApplyCurrent();
        }

        /// <summary>
        /// Ask the server whether this licence is still valid. A successful answer resets the
        /// 7-day grace timer; a failure to reach the server deliberately does NOT, so a machine
        /// that is offline for a week loses the entitlement exactly as specified. Returns
        /// true if a valid answer was received.
        /// </summary>
        public static bool Refresh()
        {
            var rec = LicenseStore.Load();
            if (!rec.IsActivated) return false;

            // The master licence is valid on every machine, always, with no server involved.
            if (MasterLicence.IsMaster(rec.LicenseKey))
            {
                rec.LastStatus       = LicenseStatus.Active;
                rec.LastGoodCheckUtc = DateTime.UtcNow;
                // The save result is ignored. A failed write leaves the old timestamp in place,
                // and Evaluate still treats the master key as active.
                LicenseStore.Save(rec);
                lock (Sync) _lastReachable = true;
                return true;
            }

            // An unreadable or foreign file loads as an empty record, so this point is reached
            // only for a record bound to this machine.
            var resp = LicenseApi.CheckStatus(rec.LicenseKey, Licensing.GetMachineId());

            if (!resp.Reachable)
            {
                lock (Sync) _lastReachable = false;
                Log("licence check: server unreachable (" + resp.TransportError + ") -- keeping the last known answer");
                return false;
            }
            lock (Sync) _lastReachable = true;

            // A non-authoritative answer is NOT permission to reset the timer.
            if (!LicenseStatus.IsAuthoritative(resp.Status))
            {
                Log("licence check: non-authoritative response (" + resp.Status + " / " + resp.Message + ") -- ignored");
                return false;
            }

            rec.LastStatus       = resp.Status;
            // Empty fields from the server never wipe out the values already stored.
            if (resp.ExpiryDate.Length > 0)  rec.ExpiryDate    = resp.ExpiryDate;
            if (resp.CompanyName.Length > 0) rec.CompanyName   = resp.CompanyName;
            rec.LastGoodCheckUtc = DateTime.UtcNow;
            LicenseStore.Save(rec);

            Log("licence check: " + resp.Status + (rec.ExpiryDate.Length > 0 ? " (expires " + rec.ExpiryDate + ")" : ""));
            return true;
        }

        /// <summary>Remove the licence from this computer and apply the resulting state.</summary>
        public static void Deactivate()
        {
            var rec = LicenseStore.Load();
            if (rec.IsActivated)
                Log("licence removed from this computer: " + Mask(rec.LicenseKey));
            // Only the local file is removed. The seat on the server is not released here.
            LicenseStore.Clear();
            ApplyCurrent();
        }

        /// <summary>
        /// Release this machine's seat because the software is being uninstalled.
        /// Best effort and never throws: uninstall must not fail just because the
        /// licence server is unreachable. The seat then stays allocated until an
        /// administrator releases it.
        /// </summary>
        public static int ReleaseSeatOnUninstall()
        {
            try
            {
                var rec = LicenseStore.Load();
                if (!rec.IsActivated)
                {
                    Log("uninstall: no licence key on this computer, nothing to release");
                    // Every path through this method clears the local file, so the same licence
                    // file cannot survive an uninstall.
                    LicenseStore.Clear();
                    return 0;
                }

                var resp = LicenseApi.Deactivate(rec.LicenseKey, Licensing.GetMachineId());
                if (!resp.Reachable)
                {
                    Log("uninstall: could not reach the licence server to release " + Mask(rec.LicenseKey) +
                        " (" + resp.TransportError + "). The seat stays allocated until an administrator releases it.");
                    LicenseStore.Clear();
                    // Return value 1 means the seat may still be allocated on the server. Value 0
                    // means there was nothing to release, or the release succeeded.
                    return 1;
                }
                if (resp.HttpStatus == 200)
                {
                    Log("uninstall: licence " + Mask(rec.LicenseKey) + " released; the seat is back in the customer's pool");
                    LicenseStore.Clear();
                    return 0;
                }

                Log("uninstall: the server refused to release " + Mask(rec.LicenseKey) +
                    " (HTTP " + resp.HttpStatus + " " + resp.Message + "). The seat stays allocated until an administrator releases it.");
                LicenseStore.Clear();
                return 1;
            }
            catch (Exception ex)
            {
                // Never let an error here block the uninstall.
                try { Log("uninstall: release failed -- " + ex.Message); } catch { }
                try { LicenseStore.Clear(); } catch { }
                return 1;
            }
        }

        // ---- background re-check -------------------------------------------

        /// <summary>
        /// Start the in-process background re-check while the control-panel GUI is open.
        /// Every 6 hours it refreshes the licence, applies the result and hands the new
        /// snapshot to the UI. A transport-level failure does not reset the grace timer
        /// (see Refresh), so checking this often cannot hold the grace open.
        /// </summary>
        public static void StartBackgroundChecks(System.Windows.Forms.Control uiOwner, Action<LicenseSnapshot> onUpdated)
        {
            // The loop ends only when BeginInvoke reports that the owner is gone. Otherwise it
            // runs until the process exits, because the thread is a background thread.
            var t = new Thread(delegate()
            {
                while (true)
                {
                    try
                    {
                        // Refresh comes before ApplyCurrent so that the gate sees the newest
                        // stored status.
                        Refresh();
                        var snap = ApplyCurrent();

                        // Until the handle exists, results are dropped rather than queued. The
                        // next cycle, 6 hours later, delivers the next one.
                        if (uiOwner != null && onUpdated != null &&
                            uiOwner.IsHandleCreated && !uiOwner.IsDisposed)
                        {
                            try { uiOwner.BeginInvoke(onUpdated, snap); }
                            catch (ObjectDisposedException) { break; }
                            catch (InvalidOperationException) { break; }
                        }
                    }
                    catch { /* background work must never bring the panel down */ }

                    Thread.Sleep(RecheckInterval);
                }
            });
            t.IsBackground = true;
            t.Name = "MuteX licence";
            t.Start();
        }

        /// <summary>
        /// Unattended licence check: refresh, then apply the result.
        /// Returns 0 if the seat remains in effect, 1 if we deliberately let it lapse,
        /// 2 if it could not be applied, 3 if the check itself failed.
        /// </summary>
        public static int RunSilentCheck()
        {
            try
            {
                Refresh();
                var snap = ApplyCurrent();
                // A gate error takes priority over the verdict, so result 2 can hide whether
                // suppression was allowed.
                if (snap.GateError.Length > 0) { Log("licence check (scheduled): could not apply -- " + snap.GateError); return 2; }
                return snap.Decision.SuppressionAllowed ? 0 : 1;
            }
            catch (Exception ex)
            {
                Log("licence check (scheduled) failed: " + ex.Message);
                return 3;
            }
        }

        // ---- helpers ---------------------------------------------------------

        static string DescribeActivationFailure(LicenseResponse resp)
        {
            switch (resp.HttpStatus)
            {
                case 404: return "That licence key was not recognised. Check it and try again.";
                case 403: return "That licence key has been withdrawn. Contact your administrator.";
                case 400: return "That licence key does not look complete. Check it and try again.";
                case 409: return "This licence key is already in use on another computer. Ask your administrator to release it, or use a different key.";
                case 401: return "MuteX could not authenticate with the licence server. This is a problem with the application, not your key -- please report it to your supplier.";
            }
            // Status codes not listed above fall back to the server's message. If that is empty,
            // the numeric code is shown.
            return resp.Message.Length > 0 ? resp.Message : "The licence could not be activated (status " + resp.HttpStatus + ").";
        }

        // A licence key never appears in full in a UI or a log -- it is the credential.
        internal static string Mask(string key)
        {
            if (string.IsNullOrEmpty(key)) return "(none)";
            if (key.Length <= 4) return "****";
            // For example, "ABCD-EFGH-1234" is shown as "****-1234". Keys of 4 characters or fewer
            // are hidden completely.
            return "****-" + key.Substring(key.Length - 4);
        }

        static void Log(string msg)
        {
            try
            {
                var path = @"C:\ProgramData\MuteX\MuteX.log";
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // Local time is used here, unlike the UTC times stored in the licence file.
                System.IO.File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [app] " + msg + "\r\n");
            }
            catch { /* diagnostics must never break the caller */ }
        }
    }
}
