using System;

namespace MuteXControlPanel
{
    /// <summary>The newest pump-timing line of the driver's log: is audio flowing right now?</summary>
    internal sealed class PumpReading
    {
        public bool     HasInference;
        public DateTime When;
        /// <summary>Older than two minutes: no stream is running now.</summary>
        public bool     Stale;
        public double   AvgMs;
        public double   BudgetMs;

        public static PumpReading Read()
        {
            DateTime now = DateTime.Now;
            EngineVerdict v = EngineVerdict.Read(EngineVerdict.LogPath, now);
            return new PumpReading
            {
                HasInference = v.HasPump,
                When         = v.PumpWhen,
                Stale        = now - v.PumpWhen > TimeSpan.FromMinutes(2),
                AvgMs        = v.AvgMs,
                BudgetMs     = v.BudgetMs,
            };
        }
    }
}
