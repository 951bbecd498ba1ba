using System.Collections.Generic;
using FishNet;
using FishNet.Managing.Timing;
using UnityEngine;

namespace DRAVOLIN
{
    /// <summary>
    /// Lag compensation: the last recorded ticks of where every unit stood, so that a shot can
    /// be judged against where its TARGET WAS ON THE SHOOTER'S SCREEN rather than where the
    /// network has since moved it.
    /// </summary>
    public static class HitHistory
    {
        /// <summary>
        /// Rewind horizon in samples: a tick older than the oldest of the last 40 recorded ones
        /// finds no pose, and that unit is then judged where it stands.
        /// </summary>
        private const int Capacity = 40;

        private struct Pose
        {
            public uint Tick;
            public Vector3 Pos;
            public Quaternion Rot;
        }

        private sealed class Track
        {
            public readonly Pose[] Poses = new Pose[Capacity];
            public int Next;
            public int Count;
        }

        private static readonly Dictionary<Unit, Track> _tracks = new Dictionary<Unit, Track>();
        private static readonly List<Unit> _dead = new List<Unit>();
        private static FishNet.Managing.Timing.TimeManager _hooked;

        internal static void ResetStatics()
        {
            _tracks.Clear();
            _moved.Clear();
            // Unsubscribe before dropping the reference, or the old TimeManager would keep calling
            // Record.
            if (_hooked != null) _hooked.OnPostTick -= Record;
            _hooked = null;
        }

        public static void EnsureHooked()
        {
            var tm = InstanceFinder.TimeManager;
            // The same TimeManager is already hooked, so a second call never subscribes twice.
            if (tm == null || tm == _hooked) return;
            if (_hooked != null) _hooked.OnPostTick -= Record;
            _hooked = tm;
            tm.OnPostTick += Record;
        }

        private static bool Tracked(Unit u)
        {
            return u != null && u.Kind != UnitKind.Building && u.Kind != UnitKind.Gate;
        }

        private static void Record()
        {
            var tm = _hooked;
            // Only the server records; clients hook in but keep no history.
            if (tm == null || !tm.NetworkManager.IsServerStarted) return;
            uint tick = tm.Tick;
            foreach (var u in Unit.All)
            {
                if (!Tracked(u) || !u.Alive) continue;
                if (!_tracks.TryGetValue(u, out var track)) _tracks[u] = track = new Track();
                track.Poses[track.Next] = new Pose
                {
                    Tick = tick,
                    Pos = u.transform.position,
                    Rot = u.transform.rotation,
                };
                // Ring buffer: Next is the slot to write next, and Count stops at Capacity, after
                // which the oldest pose is overwritten.
                track.Next = (track.Next + 1) % Capacity;
                if (track.Count < Capacity) track.Count++;
            }

            // Destroyed units compare equal to null here. They are gathered first and removed
            // afterwards, since the dictionary cannot change while its keys are enumerated.
            _dead.Clear();
            foreach (var key in _tracks.Keys)
            {
                if (key == null) _dead.Add(key);
            }
            foreach (var d in _dead)
            {
                _tracks.Remove(d);
            }
        }

        /// <summary>
        /// Moves every tracked unit except the shooter to where it was at <paramref name="tick"/>,
        /// so a shot can be judged against that state. The caller must run <see cref="Restore"/>
        /// in a finally block.
        /// </summary>
        public static void Rewind(uint tick, Unit shooter)
        {
            // Cleared first so that Restore undoes only this rewind's moves.
            _moved.Clear();
            if (_hooked == null) return;   // nothing recorded, nothing to rewind
            foreach (var kv in _tracks)
            {
                var u = kv.Key;
                if (u == null || u == shooter || !u.Alive) continue;
                var track = kv.Value;
                if (track.Count == 0) continue;
                bool found = false;
                var pose = default(Pose);
                // Newest -> oldest; the first at or before the tick is used.
                for (int i = 0; i < track.Count; i++)
                {
                    // Walks back from the newest slot. With Next = 3, i = 0 reads slot 2 and i = 3
                    // reads slot 39; adding Capacity keeps the index non-negative.
                    var p = track.Poses[(track.Next - 1 - i + Capacity) % Capacity];
                    if (p.Tick <= tick)
                    {
                        pose = p;
                        found = true;
                        break;
                    }
                }
                if (!found) continue;   // recorded but past the horizon: judged where they are now
                var t = u.transform;
                if ((t.position - pose.Pos).sqrMagnitude < 0.0004f) continue;   // under 2cm — not worth moving
                // The current pose is saved before the move so Restore can put it back.
                _moved.Add((t, t.position, t.rotation));
                t.SetPositionAndRotation(pose.Pos, pose.Rot);
            }
            // Pushes the moved transforms to physics now, so raycasts in this shot see them
            // without waiting for the next simulation step.
            if (_moved.Count > 0) Physics.SyncTransforms();
        }

        /// <summary>Returns every rewound unit to its current state; no-op when nothing was rewound.</summary>
        public static void Restore()
        {
            if (_moved.Count == 0) return;
            foreach (var (t, pos, rot) in _moved)
            {
                // A unit destroyed between Rewind and Restore is skipped.
                if (t != null) t.SetPositionAndRotation(pos, rot);
            }
            _moved.Clear();
            Physics.SyncTransforms();
        }

        private static readonly List<(Transform t, Vector3 pos, Quaternion rot)> _moved =
            new List<(Transform t, Vector3 pos, Quaternion rot)>();
    }
}
