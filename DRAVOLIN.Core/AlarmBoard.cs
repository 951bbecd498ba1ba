/*
 * Throttles attack alarms per team. Raise first drops entries older than the cooldown. It then
 * refuses any spot within Radius of a remaining entry; otherwise it records the spot and reports
 * that an alarm should be shown. Each team keeps its own list, so both sides can be warned about
 * the same place.
 */
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    // Attack alarms per team: one per area, repeated only after a cooldown.
    public sealed class AlarmBoard
    {
        public const float Radius = 25f;
        public const float CooldownSeconds = 20f;
        public const float ScanSeconds = 0.5f;
        public const float HitWindow = 1.5f;

        public const string MsgBuilding = "{0} under attack! Space: go there";
        public const string SomeBuilding = "A building";

        readonly List<Entry> _red = new List<Entry>();
        readonly List<Entry> _blue = new List<Entry>();

        /// <summary>
        /// Only Red and Blue have lists; any other team gets null, which Raise treats as no alarm.
        /// </summary>
        List<Entry> Of(Team t)
        {
            switch (t)
            {
                case Team.Blue: return _blue;
                case Team.Red: return _red;
                default: return null;
            }
        }

        /// <returns>true when a new alarm should be announced</returns>
        public bool Raise(Team team, float x, float z, float now)
        {
            List<Entry> list = Of(team);
            if (list == null)
            {
                return false;
            }

            // Entries are never refreshed by later hits, so a spot under steady attack alarms
            // again 20 seconds after its first alarm.
            list.RemoveAll(e => now - e.At >= CooldownSeconds);

            foreach (Entry e in list)
            {
                float dx = e.X - x;
                float dz = e.Z - z;
                // Squared distances avoid a square root; a radius of 25 becomes a threshold of
                // 625.
                if (dx * dx + dz * dz <= Radius * Radius)
                {
                    return false;
                }
            }

            list.Add(new Entry(x, z, now));
            return true;
        }

        public void Clear()
        {
            _red.Clear();
            _blue.Clear();
        }

        readonly struct Entry
        {
            public readonly float X;
            public readonly float Z;
            public readonly float At;

            public Entry(float x, float z, float at)
            {
                X = x;
                Z = z;
                At = at;
            }
        }
    }
}
