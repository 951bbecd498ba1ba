using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core;

/// <summary>
/// The commander's numbered control groups: ten slots of unit ids, client state, not shared with anyone.
/// A unit that goes away is forgotten from every group.
/// </summary>
public sealed class ControlGroups
{
    /// <summary>Ten groups, one per digit key.</summary>
    public const int Slots = 10;

    /// <summary>
    /// The constructor fills every slot, so Get never returns null.
    /// </summary>
    private readonly List<int>[] _groups = new List<int>[Slots];

    public ControlGroups()
    {
        for (int i = 0; i < Slots; i++)
        {
            _groups[i] = new List<int>();
        }
    }

    /// <summary>Save a set under a key, in the order given, counting each gunman once.</summary>
    public void Assign(int slot, IEnumerable<int> unitIds)
    {
        Check(slot);
        List<int> group = _groups[slot];
        // Assign replaces the group, so an empty input empties the slot.
        group.Clear();
        foreach (int id in unitIds)
        {
            // The first occurrence keeps its place, which keeps each id once per group. Remove
            // relies on that, since it drops only one.
            if (!group.Contains(id))
            {
                group.Add(id);
            }
        }
    }

    /// <summary>The gunmen saved under a key.</summary>
    public IReadOnlyList<int> Get(int slot)
    {
        Check(slot);
        // This is the live list. A later Assign, Remove or Clear changes what the caller holds.
        return _groups[slot];
    }

    /// <summary>Forget a unit that has gone (died, or left the match).</summary>
    public void Remove(int unitId)
    {
        foreach (List<int> group in _groups)
        {
            group.Remove(unitId);
        }
    }

    /// <summary>Forget everything (a new match).</summary>
    public void Clear()
    {
        foreach (List<int> group in _groups)
        {
            group.Clear();
        }
    }

    private static void Check(int slot)
    {
        // Slots outside 0..9 throw rather than being clamped.
        if (slot < 0 || slot >= Slots)
        {
            throw new ArgumentOutOfRangeException(nameof(slot));
        }
    }
}
