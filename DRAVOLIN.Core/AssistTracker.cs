using System.Collections.Generic;

namespace DRAVOLIN.Core;

/// <summary>
/// Recent damage on each victim, so a kill can credit assists within a time window.
/// Keyed on gunman numbers.
/// </summary>
public sealed class AssistTracker
{
    /// <summary>
    /// Every victim's recent attackers.
    /// </summary>
    private readonly Dictionary<int, List<Hit>> _hits = new();

    /// <summary>
    /// A struct, so an entry is changed by writing a new value back into the list, never by setting
    /// a field in place.
    /// </summary>
    private struct Hit
    {
        public int Attacker;
        public float At;
    }

    /// <summary>How many victims currently have recent damage on record.</summary>
    public int TrackedVictims => _hits.Count;

    /// <summary>
    /// A round from <paramref name="attacker"/> landed on <paramref name="victim"/> at game time
    /// <paramref name="now"/>. A repeat from the same attacker renews that pair's time rather than adding a
    /// second entry.
    /// </summary>
    public void Record(int victim, int attacker, float now)
    {
        // A victim's first hit creates his list. Resolve, Forget and Prune are what remove it
        // again.
        if (!_hits.TryGetValue(victim, out List<Hit> recent))
        {
            recent = new List<Hit>();
            _hits[victim] = recent;
        }

        // There is at most one entry per attacker. A repeat hit overwrites that entry's time, so
        // the list is only as long as the number of distinct attackers.
        for (int i = 0; i < recent.Count; i++)
        {
            if (recent[i].Attacker != attacker)
            {
                continue;
            }

            recent[i] = new Hit { Attacker = attacker, At = now };
            return;
        }

        recent.Add(new Hit { Attacker = attacker, At = now });
    }

    /// <summary>
    /// The victim is down: fill <paramref name="assisters"/> with everyone who hit him inside
    /// <paramref name="window"/> seconds, except the killer, and forget the victim.
    /// </summary>
    public void Resolve(int victim, int killer, float now, List<int> assisters, float window = CombatReport.AssistWindowSeconds)
    {
        if (_hits.TryGetValue(victim, out List<Hit> recent))
        {
            foreach (Hit h in recent)
            {
                // Skipped: the killer, hits older than the window, and attackers already in the
                // caller's list. A hit exactly window seconds old still counts, because the test
                // is "greater than".
                if (h.Attacker == killer || now - h.At > window || assisters.Contains(h.Attacker))
                {
                    continue;
                }

                assisters.Add(h.Attacker);
            }
        }

        // This runs even when there was no record, so a kill always ends the victim's history.
        _hits.Remove(victim);
    }

    /// <summary>Forget one victim.</summary>
    public void Forget(int victim) => _hits.Remove(victim);

    /// <summary>Forget entries older than <paramref name="window"/> seconds, and victims left with none.</summary>
    public void Prune(float now, float window = CombatReport.AssistWindowSeconds)
    {
        List<int> empty = null;

        // The lists may be changed while enumerating the dictionary. The dictionary itself may
        // not, so emptied victims are collected here and removed after the loop.
        foreach (KeyValuePair<int, List<Hit>> pair in _hits)
        {
            pair.Value.RemoveAll(h => now - h.At > window);
            if (pair.Value.Count == 0)
            {
                (empty ??= new List<int>()).Add(pair.Key);
            }
        }

        // Nothing emptied: the list was never allocated, so there is nothing to remove.
        if (empty == null)
        {
            return;
        }

        foreach (int victim in empty)
        {
            _hits.Remove(victim);
        }
    }

    /// <summary>Forget everything (a map change).</summary>
    public void Clear() => _hits.Clear();
}
