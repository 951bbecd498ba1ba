using System.Collections.Generic;
using System.Globalization;

namespace DRAVOLIN.Core {
    public readonly struct Marker {
        public readonly MarkerKind Kind;
        public readonly float X, Z;
        public readonly float PlacedAt;
        public Marker(MarkerKind kind, float x, float z, float placedAt) { Kind = kind; X = x; Z = z; PlacedAt = placedAt; }
        /// <summary>
        /// Inclusive: at exactly 12 s after placing, the marker counts as expired.
        /// </summary>
        public bool IsExpired(float now) => now - PlacedAt >= MarkerRules.LifetimeSeconds;
    }

    public static class MarkerRules {
        public const float LifetimeSeconds = 12f;
        public const int MaxPerTeam = 3;
        public const float MinGapSeconds = 0.5f;

        /// <summary>Only the two sides of a war call a position in.</summary>
        public static bool CanUse(Team team) => team == Team.Red || team == Team.Blue;

        /// <summary>
        /// Distance text for a map marker: under 1000 m in whole metres, above in km with one decimal,
        /// always with a dot (invariant culture).
        /// </summary>
        public static string DistanceText(float metres)
        {
            // NaN, infinite or negative input shows as "0 m".
            if (float.IsNaN(metres) || float.IsInfinity(metres) || metres < 0f) metres = 0f;
            // Rounding to metres happens before the branch, so 999.6 becomes 1000 and prints "1.0
            // km", while 999.4 prints "999 m".
            int m = (int)System.Math.Round(metres, System.MidpointRounding.AwayFromZero);
            if (m < 1000) return m.ToString(CultureInfo.InvariantCulture) + " m";
            double km = System.Math.Round(metres / 1000.0, 1, System.MidpointRounding.AwayFromZero);
            return km.ToString("0.0", CultureInfo.InvariantCulture) + " km";
        }
    }

    /// <summary>
    /// Server-side state of this round's markers: at least <see cref="MarkerRules.MinGapSeconds"/>
    /// between a team's marks, at most <see cref="MarkerRules.MaxPerTeam"/> per team on the map (a new
    /// one pushes the oldest out).
    /// </summary>
    public sealed class MarkerBoard {
        private readonly Dictionary<Team, List<Marker>> _byTeam = new Dictionary<Team, List<Marker>>();
        private readonly Dictionary<Team, float> _lastPlaced = new Dictionary<Team, float>();
        private static readonly IReadOnlyList<Marker> Empty = new Marker[0];

        public bool Place(Team team, MarkerKind kind, float x, float z, float now)
        {
            if (!MarkerRules.CanUse(team)) return false;
            // A placement refused here, or for the team, does not touch _lastPlaced, so only
            // accepted marks start the gap.
            if (_lastPlaced.TryGetValue(team, out float last) && now - last < MarkerRules.MinGapSeconds) return false;

            if (!_byTeam.TryGetValue(team, out var list)) { list = new List<Marker>(MarkerRules.MaxPerTeam); _byTeam[team] = list; }
            // Pruning first lets expired markers free their slots, so only a live marker is pushed
            // out by the oldest-first eviction below.
            Prune(list, now);
            while (list.Count >= MarkerRules.MaxPerTeam) list.RemoveAt(0);
            list.Add(new Marker(kind, x, z, now));
            _lastPlaced[team] = now;
            return true;
        }

        public IReadOnlyList<Marker> Active(Team team, float now)
        {
            if (!_byTeam.TryGetValue(team, out var list)) return Empty;
            Prune(list, now);
            // Returns the board's own list, already pruned to this moment, so it changes with
            // later calls.
            return list;
        }

        /// <summary>
        /// Also forgets the last placement time, so the team may place again at once.
        /// </summary>
        public void Clear(Team team) { _byTeam.Remove(team); _lastPlaced.Remove(team); }

        private static void Prune(List<Marker> list, float now)
        {
            for (int i = list.Count - 1; i >= 0; i--) if (list[i].IsExpired(now)) list.RemoveAt(i);
        }
    }
}
