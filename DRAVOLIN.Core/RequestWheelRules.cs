using System.Collections.Generic;

namespace DRAVOLIN.Core {
    /// <summary>
    /// One open request of a player: where, when (server clock) and what for.
    /// </summary>
    public readonly struct SupplyRequest {
        public readonly int Player;
        public readonly float X, Z;
        public readonly float At;   // server clock
        public readonly RequestKind Kind;
        public SupplyRequest(int player, float x, float z, float at, RequestKind kind = RequestKind.Ammo)
        { Player = player; X = x; Z = z; At = at; Kind = kind; }
    }

    /// <summary>
    /// The four-way request wheel: held open, the pick follows the direction the mouse is dragged
    /// from the wheel centre. Pure so it is tested without a process.
    /// </summary>
    public static class RequestWheelRules
    {
        public const int KindCount = 4;
        public const float HoldSeconds = 0.25f;   // held longer than a tap: the wheel opens
        public const float PickDistance = 30f;
        public const int BackupGunmen = 3;

        public const string MsgDoctorSent = "Doctor on the way to {0}";
        public const string MsgNoDoctor = "No doctor to send – hire one at the doctor's office";
        public const string MsgBackupSent = "{0} gunmen now ride with {1}";
        public const string MsgNoBackup = "No gunmen to send";
        public const string MsgFireSent = "Heavy gun on the way to {0}";
        public const string MsgNoGun = "No field gun or Gatling to send – order one at the sheriff's office";
        public const string HintWheel = "Hold: request wheel (ammo, doctor, backup, heavy gun)";

        /// <summary>From the drag offset from the wheel centre: up Ammo, right Medic, left Backup,
        /// down Fire; each direction starts past the <see cref="PickDistance"/> dead zone.</summary>
        public static RequestKind? Pick(float dx, float dy)
        {
            // Inside a 30-unit dead zone nothing is picked. At exactly 30 the pick starts.
            if (dx * dx + dy * dy < PickDistance * PickDistance) return null;
            // An exact diagonal (|dy| equal to |dx|) goes to the vertical pair: positive dy is
            // Ammo, negative is Fire.
            return System.Math.Abs(dy) >= System.Math.Abs(dx)
                ? (dy > 0 ? RequestKind.Ammo : RequestKind.Fire)
                : (dx > 0 ? RequestKind.Medic : RequestKind.Backup);
        }

        public static string Name(RequestKind k)
        {
            switch (k) {
                case RequestKind.Medic:  return "Doctor";
                case RequestKind.Backup: return "Backup";
                case RequestKind.Fire:   return "Field gun / Gatling";
                // Any kind not listed gets the Ammo text, here and in the two message methods
                // below.
                default:                 return "Ammo";
            }
        }

        public static string MsgAsked(RequestKind k)
        {
            switch (k) {
                case RequestKind.Medic:  return "Request sent: the marshal sees where you need a doctor";
                case RequestKind.Backup: return "Request sent: you asked the marshal for gunmen under your command";
                case RequestKind.Fire:   return "Request sent: the marshal sees where you need a field gun or the Gatling";
                default:                 return "Request sent: the marshal sees where you need ammo";
            }
        }

        public static string MsgToMarshal(RequestKind k)
        {
            switch (k) {
                case RequestKind.Medic:  return "{0} needs a doctor · {1}: send one there";
                case RequestKind.Backup: return "{0} asks for gunmen under his command · {1}: send them";
                case RequestKind.Fire:   return "{0} needs a heavy gun · {1}: send the field gun or the Gatling";
                default:                 return "{0} needs ammo · {1}: send a supply crate there";
            }
        }
    }

    /// <summary>
    /// Open requests per team. A player holds one open request at a time and may ask again only
    /// after one cooldown, whatever they asked for.
    /// </summary>
    public sealed class SupplyRequests {
        public const float CooldownSeconds = 30f;
        public const float ExpireSeconds = 60f;     // an unanswered request disappears
        public const int MaxPerTeam = 6;
        public const float AnsweredRadius = 20f;    // ammo requests within this of a point count as answered

        public const string MsgAsked = "Request sent: the marshal sees where you need ammo";
        public const string MsgTooSoon = "You can ask again in {0} s";
        public const string MsgFull = "The marshal already has too many requests";
        public const string MsgToMarshal = "{0} needs ammo · {1}: send a supply crate there";

        private readonly Dictionary<Team, List<SupplyRequest>> _open = new Dictionary<Team, List<SupplyRequest>>();
        private readonly Dictionary<int, float> _lastAsk = new Dictionary<int, float>();

        /// <summary>
        /// Creates and keeps an empty list for any team that is only asked about, including ones
        /// with no marshal.
        /// </summary>
        private List<SupplyRequest> Of(Team t) { if (!_open.TryGetValue(t, out var l)) _open[t] = l = new List<SupplyRequest>(); return l; }

        public enum Result : byte { Ok, TooSoon, Full, NoMarshal }

        public Result Ask(Team team, int player, float x, float z, float now)
            => Ask(team, player, x, z, now, RequestKind.Ammo);

        public Result Ask(Team team, int player, float x, float z, float now, RequestKind kind)
        {
            if (team != Team.Red && team != Team.Blue) return Result.NoMarshal;
            // The cooldown is keyed by player id alone, across teams and kinds. Only an accepted
            // request restarts it, so TooSoon and Full leave it as it was.
            if (_lastAsk.TryGetValue(player, out var last) && now - last < CooldownSeconds) return Result.TooSoon;
            var l = Of(team);
            Prune(l, now);
            // The player's old request is removed before the size check, so asking again replaces
            // it and frees its own slot. This happens even when the ask then ends as Full.
            l.RemoveAll(r => r.Player == player);   // one open request per player
            if (l.Count >= MaxPerTeam) return Result.Full;
            l.Add(new SupplyRequest(player, x, z, now, kind));
            _lastAsk[player] = now;
            return Result.Ok;
        }

        /// <summary>
        /// Example: asked at 100, now 112, so 18 s to wait. This is never negative, and a player
        /// who never asked waits 0.
        /// </summary>
        public float WaitFor(int player, float now)
            => _lastAsk.TryGetValue(player, out var last)
                ? System.Math.Max(0f, CooldownSeconds - (now - last)) : 0f;

        public int Count(Team team, float now) { var l = Of(team); Prune(l, now); return l.Count; }

        public IReadOnlyList<SupplyRequest> Open(Team team, float now)
        { var l = Of(team); Prune(l, now); return l; }

        /// <summary>Pops the oldest request (FIFO).</summary>
        public bool TakeOldest(Team team, float now, out SupplyRequest r)
        {
            var l = Of(team);
            Prune(l, now);
            // An empty or fully expired list gives a default request and false.
            if (l.Count == 0) { r = default; return false; }
            r = l[0];
            l.RemoveAt(0);
            return true;
        }

        /// <summary>The oldest open request, left on the list.</summary>
        public bool PeekOldest(Team team, float now, out SupplyRequest r)
        {
            var l = Of(team);
            Prune(l, now);
            if (l.Count == 0) { r = default; return false; }
            r = l[0];
            return true;
        }

        public int AnswerNear(Team team, float x, float z)
        {
            // 20 m squared is 400, so a request exactly 20 m away is answered.
            const float r2 = AnsweredRadius * AnsweredRadius;
            // Only Ammo requests are answered here, and other kinds stay open. There is no prune,
            // so expired ammo requests in range are counted too.
            return Of(team).RemoveAll(r => r.Kind == RequestKind.Ammo && (r.X - x) * (r.X - x) + (r.Z - z) * (r.Z - z) <= r2);
        }

        public void Clear() { _open.Clear(); _lastAsk.Clear(); }

        /// <summary>
        /// Inclusive: a request exactly 60 s old is dropped.
        /// </summary>
        private static void Prune(List<SupplyRequest> l, float now) => l.RemoveAll(r => now - r.At >= ExpireSeconds);
    }
}
