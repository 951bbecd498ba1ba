using System.Collections.Generic;

namespace DRAVOLIN.Core {
    /// <summary>
    /// Follows the marshal's orders: every point stamped on the map is a mark with the team it was set
    /// for and when. The first time a member of that team comes within reach of it, the mark is checked
    /// off: one credit per mark and player (nobody collects twice for walking through the same point
    /// again). Marks older than <see cref="CreditSeconds"/> drop out, so an old order nobody followed
    /// any more doesn't hang over anyone's head.
    /// </summary>
    public sealed class OrderLedger
    {
        public const float ReachRadius = 12f;     // you have to get close to the point
        public const float CreditSeconds = 60f;   // how long a mark stays live after it was set
        public const string MsgOrder = "Order followed: +1";

        /// <summary>
        /// Mark is a struct, but Credited is a list shared by reference, so every copy sees the
        /// same credits.
        /// </summary>
        private struct Mark { public Team Team; public float X, Z, At; public List<int> Credited; }
        private readonly List<Mark> _marks = new List<Mark>();

        /// <summary>Records a new order mark of a team.</summary>
        public void Placed(Team team, float x, float z, float now)
        {
            // Pruning on every placement keeps stale marks from piling up when nobody ever walks
            // to them.
            Prune(now);
            _marks.Add(new Mark { Team = team, X = x, Z = z, At = now, Credited = new List<int>() });
        }

        /// <summary>Credits the player for every live mark of the team within reach that was not
        /// credited to them yet, and returns how many were.</summary>
        public int Reach(Team team, int player, float x, float z, float now)
        {
            Prune(now);
            int n = 0;
            float r2 = ReachRadius * ReachRadius;
            for (int i = 0; i < _marks.Count; i++) {
                var m = _marks[i];
                // A player already in Credited is skipped, which makes the credit one per mark and
                // player.
                if (m.Team != team || m.Credited.Contains(player)) continue;
                float dx = m.X - x, dz = m.Z - z;
                // Squared distances avoid a square root. A player at exactly 12 m still counts.
                if (dx * dx + dz * dz > r2) continue;
                m.Credited.Add(player);
                // Writes the copy back so the stored element matches the one that was changed.
                _marks[i] = m;
                n++;
            }
            return n;
        }

        public int Count => _marks.Count;
        public void Clear() => _marks.Clear();

        private void Prune(float now)
        {
            for (int i = _marks.Count - 1; i >= 0; i--)
                if (now - _marks[i].At >= CreditSeconds) _marks.RemoveAt(i);
        }
    }
}
