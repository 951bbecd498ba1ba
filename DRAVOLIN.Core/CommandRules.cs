using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core;

/// <summary>
/// Selection bookkeeping, the formation and the drag maths for the commander's UI. Everything
/// here is pure so the rules — who stays selected on a double click, how a formation is laid
/// out, where a drag rectangle excludes people — can be tested without a scene.
/// </summary>
public static class CommandRules
{
    /// <summary>
    /// The most units a single order carries.
    /// </summary>
    public const int MaxUnitsPerOrder = 48;

    /// <summary>How far apart the units stand in a formation.</summary>
    public const float FormationSpacing = 2.2f;

    /// <summary>
    /// How close a left-click has to come to a gunman to count as hitting him.
    /// </summary>
    public const float GatherClickRadius = 16f;

    /// <summary>
    /// The pixel distance a drag has to cover before it is a box-select and not a single select.
    /// </summary>
    public const float DragThreshold = 6f;

    /// <summary>
    /// Two left clicks on the same gunman this close together are a double click.
    /// </summary>
    public const float DoubleClickSeconds = 0.35f;

    /// <summary>How close another gunman of his kind has to stand to come along on a double click.</summary>
    public const float SameKindRadius = 40f;

    /// <summary>
    /// The tap length, in seconds, that separates an attack move from a plain move.
    /// </summary>
    public const float AttackMoveTapSeconds = 0.35f;

    /// <summary>
    /// Whether a second left click on the same unit is a double click: the same gunman, and not later than
    /// <see cref="DoubleClickSeconds"/> after the last, and never before it.
    /// </summary>
    public static bool IsDoubleClick(int previousUnitId, float previousTime, int unitId, float now)
    {
        // The id test keeps clicks on nothing (negative ids) from pairing. A negative gap, such as
        // a clock that went backwards, is never a double click. Both time bounds are inclusive.
        return unitId >= 0
            && unitId == previousUnitId
            && now - previousTime >= 0f
            && now - previousTime <= DoubleClickSeconds;
    }

    /// <summary>
    /// Toggle a gunman's place in the selection; returns whether he is selected now.
    /// </summary>
    public static bool Toggle<T>(List<T> selection, T unit)
    {
        // Remove reports whether the unit was there, so one call both tests and deselects. It uses
        // T's default equality.
        if (selection.Remove(unit))
        {
            return false;
        }

        selection.Add(unit);
        return true;
    }

    /// <summary>
    /// Whether two gunmen are of the same kind: same unit kind and same gunman kind.
    /// </summary>
    public static bool SameKind(byte unitKind, int gunmanKind, byte otherUnitKind, int otherGunmanKind)
    {
        return unitKind == otherUnitKind && gunmanKind == otherGunmanKind;
    }

    /// <summary>
    /// Positions for <paramref name="count"/> units around a point: a ceil(sqrt)-wide grid, each row centred,
    /// the whole group centred on the point.
    /// Returns offsets in (x, z).
    /// </summary>
    public static List<(float X, float Z)> FormationOffsets(int count, float spacing = FormationSpacing)
    {
        // Math.Max keeps a negative count from throwing on the capacity.
        List<(float, float)> offsets = new(Math.Max(0, count));
        if (count <= 0)
        {
            return offsets;
        }

        // Example, count 5: width 3, rows 2. Row 0 has 3 units at x = -2.2, 0, 2.2 with z = +1.1.
        // Row 1 has 2 units at x = -1.1, 1.1 with z = -1.1.
        int width = (int)Math.Ceiling(Math.Sqrt(count));
        int rows = (int)Math.Ceiling(count / (double)width);
        int placed = 0;
        for (int row = 0; row < rows; row++)
        {
            // Only the last row can be short, and it is centred on its own.
            int inRow = Math.Min(width, count - placed);
            float rowWidth = (inRow - 1) * spacing;
            // Row 0 sits at the most positive z, and each further row is one spacing toward -z.
            float z = ((rows - 1) * 0.5f - row) * spacing;
            for (int col = 0; col < inRow; col++)
            {
                offsets.Add((-rowWidth * 0.5f + col * spacing, z));
                placed++;
            }
        }

        return offsets;
    }

    /// <summary>
    /// The screen rectangle a drag spans, normalised to min/max so it does not matter which corner
    /// the drag started in. Returned as (minX, minY, maxX, maxY).
    /// </summary>
    public static (float MinX, float MinY, float MaxX, float MaxY) DragRect(
        float ax,
        float ay,
        float bx,
        float by)
    {
        return (Math.Min(ax, bx), Math.Min(ay, by), Math.Max(ax, bx), Math.Max(ay, by));
    }

    /// <summary>
    /// Whether a gesture has moved far enough from its start to be a drag rather than a click:
    /// either axis at or past <see cref="DragThreshold"/>.
    /// </summary>
    public static bool IsDrag(float ax, float ay, float bx, float by)
    {
        // Each axis is tested on its own, so a 5 × 5 pixel diagonal is still a click. Exactly 6 on
        // one axis is a drag.
        return Math.Abs(ax - bx) >= DragThreshold || Math.Abs(ay - by) >= DragThreshold;
    }

    /// <summary>Whether a normalised (minX, minY, maxX, maxY) rectangle contains a point, edges included.</summary>
    public static bool InRect((float MinX, float MinY, float MaxX, float MaxY) r, float x, float y)
    {
        // Expects a rectangle from DragRect. One with min above max contains no point.
        return x >= r.MinX && x <= r.MaxX && y >= r.MinY && y <= r.MaxY;
    }
}
