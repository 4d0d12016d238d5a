using System;
using System.Collections.Generic;

namespace MuteXControlPanel
{
    /// <summary>One sign-in of the seat file: its user ID and the SHA-256 of its password.</summary>
    public sealed class Seat
    {
        public string Id = "";
        public string PasswordHash = "";
    }

    /// <summary>The seat file as read. When it cannot be used, Detail says why.</summary>
    public sealed class SeatBundle
    {
        public bool       Usable;
        public string     Detail   = "";
        public string     Customer = "";
        public List<Seat> Seats    = new List<Seat>();
        public DateTime?  ExpiresUtc;
    }
}
