/*
 * Keeps at most four short-lived map markers. Add first expires stale pings. A new press within 10
 * units of a ping younger than 1.5 s merges into that ping; otherwise it is appended and the
 * oldest entries are dropped from the front. Pulse and Strength are static readers for drawing.
 * Every method takes the caller's `now`, so all times share that clock.
 */
using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>Map pings (pure; offline-playable).</summary>
    public sealed class MapPings
    {
        public const int MaxPings = 4;
        public const float DefaultSeconds = 6f;
        public const float MergeRadius = 10f;      // two pings this close are the same ping
        public const float MergeSeconds = 1.5f;    // ...and it must still be fresh
        public const float PulseSeconds = 1.1f;

        private readonly List<Ping> _items = new List<Ping>();

        public IReadOnlyList<Ping> Items { get { return _items; } }
        public int Count { get { return _items.Count; } }

        // Oldest falls off; a button held down does not stamp a wall.
        public Ping Add(float x, float z, uint color, bool big, float now, float seconds = DefaultSeconds)
        {
            Expire(now);
            foreach (Ping old in _items)
            {
                float dx = old.X - x;
                float dz = old.Z - z;
                // Squared distances avoid a square root; dx=6, dz=8 gives 100 <= 100, so it
                // merges.
                if (now - old.At < MergeSeconds && dx * dx + dz * dz <= MergeRadius * MergeRadius)
                {
                    if (big)
                    {
                        old.Color = color;
                    }
                    old.Big = old.Big || big;
                    // At is restamped to now below, so the remaining time is re-based. An old 6 s
                    // ping stamped 2 s ago has 4 s left, and a new 6 s press yields 6.
                    old.Seconds = Math.Max(old.Seconds - (now - old.At), seconds);
                    old.At = now;
                    return old;
                }
            }
            var p = new Ping
            {
                X = x,
                Z = z,
                Color = color,
                Big = big,
                At = now,
                Seconds = seconds,
            };
            _items.Add(p);
            // Pings are appended in order, so index 0 is always the oldest.
            while (_items.Count > MaxPings)
            {
                _items.RemoveAt(0);
            }
            return p;
        }

        public void Expire(float now)
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (now - _items[i].At >= _items[i].Seconds)
                {
                    _items.RemoveAt(i);
                }
            }
        }

        // 0..1 phase of the repeating pulse.
        public static float Pulse(Ping p, float now)
        {
            if (p == null)
            {
                return 0f;
            }
            float t = now - p.At;
            if (t < 0f)
            {
                t = 0f;
            }
            float cycle = t / PulseSeconds;
            // Keeps the fractional part: t=2.75 gives cycle 2.5, phase 0.5.
            return cycle - (float)Math.Floor(cycle);
        }

        public static float Strength(Ping p, float now)
        {
            if (p == null)
            {
                return 0f;
            }
            float left = p.Seconds - (now - p.At);
            // Remaining seconds are clamped to 0..1, so only the final second fades: 0.4 s left
            // gives 0.4.
            return left <= 0f ? 0f : left >= 1f ? 1f : left;
        }

        public void Clear()
        {
            _items.Clear();
        }

        public sealed class Ping
        {
            public float X;
            public float Z;
            public float At;
            public float Seconds;
            public bool Big;
            public uint Color;
        }
    }
}
