using System.Collections.Generic;
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// The little "who shot whom" list in a corner. Entries expire on their own and only the
    /// newest few are kept, so there is nothing to scroll.
    /// </summary>
    public static class KillFeed
    {
        /// <summary>How many lines sit on screen at once; a burst of kills is a queue, not a wall.</summary>
        public const int Max = 5;
        /// <summary>Seconds a line lives - long enough to read across a screen full of combat.</summary>
        public const float Lifetime = 7f;

        /// <summary>
        /// A name that is really a catalog key travels marked, so each client shows the same
        /// kill in its own language. Everything else in the feed is a personal name.
        /// </summary>
        const char KeyMark = '\u0001';
        public static string KeyName(string englishKey) => KeyMark + englishKey;

        /// <summary>
        /// The length check lets an empty name through unchanged instead of indexing past the end.
        /// </summary>
        static string Shown(string name)
            => name.Length > 0 && name[0] == KeyMark ? Loc.T(name.Substring(1)) : name;

        /// <summary>An avatar's own name, or empty when the unit is not a player avatar.</summary>
        public static string PlayerNameOf(Unit u)
        {
            // This returns empty, not null, so Entry falls back to the kind word.
            if (u == null) return "";
            var av = u.GetComponent<PlayerAvatar>();
            return av != null ? av.PlayerName : "";
        }

        /// <summary>
        /// This is a value type, so Add adjusts and stamps its own copy and never the caller's.
        /// </summary>
        public struct Entry
        {
            public UnitKind KillerKind, VictimKind;
            public Team KillerTeam, VictimTeam;
            public bool KillerKnown;   // cleared on Add for an unnamed killer that is not a person
            public float At;           // Time.time
            // The personal names, shown instead of the kind words when present; empty names
            // fall back to the kind words.
            public string KillerName, VictimName;
            public string KillerText => string.IsNullOrEmpty(KillerName) ? Loc.T(KindName(KillerKind)) : Shown(KillerName);
            public string VictimText => string.IsNullOrEmpty(VictimName) ? Loc.T(KindName(VictimKind)) : Shown(VictimName);
        }

        static readonly List<Entry> _entries = new List<Entry>();

        public static IReadOnlyList<Entry> Entries
        {
            // Expiry happens only here, on read. The live list is returned, so a caller holding it
            // also sees later Adds and prunes.
            get { _entries.RemoveAll(e => Time.time - e.At > Lifetime); return _entries; }
        }

        public static void Add(Entry e)
        {
            if (e.KillerKnown && string.IsNullOrEmpty(e.KillerName) && !IsPerson(e.KillerKind))
                e.KillerKnown = false;   // defensive: an unnamed kind should never name itself
            // Any At the caller set is overwritten with the local clock, so Lifetime counts from
            // arrival on this client.
            e.At = Time.time;
            // The oldest entries sit at the front, so a sixth kill pushes out the earliest one
            // even if it has not yet expired.
            _entries.Add(e);
            while (_entries.Count > Max) _entries.RemoveAt(0);
        }

        /// <summary>
        /// Clearing the list means a re-entered Play mode starts with an empty feed.
        /// </summary>
        internal static void ResetStatics() => _entries.Clear();

        // The unit kinds that count as people; buildings and gates do not.
        public static bool IsPerson(UnitKind kind)
            => kind == UnitKind.Soldier
            || kind == UnitKind.King
            || kind == UnitKind.Peasant
            || kind == UnitKind.Bandit
            || kind == UnitKind.Guard
            || kind == UnitKind.Healer;

        // The actual filter: the victim must be a person, and an outlaw's death only makes the
        // feed when a gunslinger or the marshal made the kill.
        public static bool Worth(UnitKind victim, UnitKind? killer)
            => IsPerson(victim)
            && (victim == UnitKind.Soldier || victim == UnitKind.King
                || killer == UnitKind.Soldier || killer == UnitKind.King
                || victim != UnitKind.Bandit);

        /// <summary>
        /// The word a kind reads as in the feed.
        /// </summary>
        public static string KindName(UnitKind kind) => kind switch
        {
            UnitKind.Soldier => "Gunslinger",
            UnitKind.King    => "Marshal",
            UnitKind.Peasant => "Settler",
            UnitKind.Bandit  => "Outlaw",
            UnitKind.Guard   => "Deputy",
            UnitKind.Healer  => "Doctor",
            UnitKind.Gate    => "Gate",
            _                => "Building",
        };

        // Team tinting for the names in the feed.
        public static Color TeamTextColor(Team team) => team switch
        {
            Team.Blue => new Color(0.50f, 0.70f, 1.00f),
            Team.Red  => new Color(1.00f, 0.45f, 0.40f),
            _         => new Color(0.85f, 0.80f, 0.70f),
        };
    }
}
