using System.Collections.Generic;

namespace DRAVOLIN.Core;

/// <summary>
/// The directional damage indicators a local player carries: a list of world positions, each holding its own time.
/// A hit adds its origin's (X, Z) when it lands, renews a nearby entry instead of stacking a second one,
/// and drops the oldest once the list is full.
/// </summary>
public sealed class HitIndicators
{
    /// <summary>The most bearings shown at once.</summary>
    public const int Max = 8;

    /// <summary>
    /// Hits this close together share one indicator.
    /// </summary>
    public const float MergeMeters = 2.5f;

    private readonly List<Mark> _marks = new();

    /// <summary>The bearings with a time still on.</summary>
    public IReadOnlyList<Mark> Marks => _marks;

    /// <summary>How many bearings are on.</summary>
    public int Count => _marks.Count;

    /// <summary>
    /// A hit from (<paramref name="x"/>, <paramref name="z"/>) at game time <paramref name="now"/>.
    /// A bearing within <see cref="MergeMeters"/> renews to now (its position too); otherwise a new one is added
    /// and the oldest falls off past <see cref="Max"/>.
    /// </summary>
    public void Add(float x, float z, float now)
    {
        // The first mark within range is renewed and the loop stops, so one hit renews at most one
        // mark.
        for (int i = 0; i < _marks.Count; i++)
        {
            float dx = _marks[i].X - x;
            float dz = _marks[i].Z - z;

            // Squared distances are compared against 6.25. A hit exactly 2.5 m away still merges.
            if (dx * dx + dz * dz > MergeMeters * MergeMeters)
            {
                continue;
            }

            _marks[i] = new Mark { X = x, Z = z, At = now };
            return;
        }

        // New marks go at the end, so index 0 is the earliest added and the one dropped.
        _marks.Add(new Mark { X = x, Z = z, At = now });
        while (_marks.Count > Max)
        {
            _marks.RemoveAt(0);
        }
    }

    /// <summary>Forget every bearing whose time has run out at game time <paramref name="now"/>.</summary>
    public void Expire(float now, float life = CombatReport.IndicatorSeconds)
    {
        // At or past life, matching Fade, which is already 0 at age >= life.
        _marks.RemoveAll(m => now - m.At >= life);
    }

    /// <summary>Forget everything.</summary>
    public void Clear() => _marks.Clear();

    /// <summary>One bearing with a game time still on.</summary>
    public struct Mark
    {
        /// <summary>World X of where the shot came from.</summary>
        public float X;

        /// <summary>World Z of where the shot came from.</summary>
        public float Z;

        /// <summary>Game time of the most recent hit from this bearing.</summary>
        public float At;
    }
}
