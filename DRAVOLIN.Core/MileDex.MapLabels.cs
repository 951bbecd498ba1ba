#nullable enable
using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core;

/// <summary>A screen rectangle: top-left X,Y, size W×H, screen pixels.</summary>
public readonly struct LabelBox
{
    public readonly float X, Y, W, H;
    public LabelBox(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }

    public float XMax => X + W;
    public float YMax => Y + H;

    /// <summary>True if the rectangles meet or come within <paramref name="gap"/> px of each other.</summary>
    public bool Overlaps(LabelBox o, float gap = 0f) =>
        X < o.XMax + gap && o.X < XMax + gap && Y < o.YMax + gap && o.Y < YMax + gap;
}

/// <summary>One wanted label. Screen space – map the world position before building these.</summary>
public readonly struct LabelRequest
{
    /// <summary>Anchor position (the icon centre), screen px.</summary>
    public readonly float X, Y;
    /// <summary>Icon half-size, screen px – the label keeps this far off the anchor.</summary>
    public readonly float IconHalf;
    /// <summary>Higher keeps its place when placements fight.</summary>
    public readonly int Priority;
    /// <summary>Full label box size, screen px.</summary>
    public readonly float FullW, FullH;
    /// <summary>Short label box size, screen px; 0 = no short form.</summary>
    public readonly float ShortW, ShortH;

    public LabelRequest(float x, float y, float iconHalf, int priority,
        float fullW, float fullH, float shortW = 0f, float shortH = 0f)
    {
        X = x; Y = y; IconHalf = iconHalf; Priority = priority;
        FullW = fullW; FullH = fullH; ShortW = shortW; ShortH = shortH;
    }
}

/// <summary>One placed label. <see cref="Side"/> = <see cref="LabelSide.Hidden"/>, Box empty = not shown.</summary>
public readonly struct LabelPlacement
{
    public readonly LabelSide Side;
    public readonly bool Short;
    public readonly LabelBox Box;

    public LabelPlacement(LabelSide side, bool shortText, LabelBox box)
    { Side = side; Short = shortText; Box = box; }

    public bool Shown => Side != LabelSide.Hidden;
}

/// <summary>
/// Label placement for the map.
///
/// <para>One rule set drives the radar and the big map: an icon is never painted over, a
/// label never overlaps another label, sides are tried in the given order and the first
/// fitting slot wins; a label falls back to its short form when the full one fits nowhere.</para>
///
/// <para>Boxes, icon ring and label gap are all screen pixels. This module only places rectangles.</para>
/// </summary>
public static class MapLabels
{
    /// <summary>Clear space between an icon's edge and a label, screen px.</summary>
    public const float IconGap = 3f;

    /// <summary>Clear space between two placed labels, screen px.</summary>
    public const float LabelGap = 2f;

    /// <summary>
    /// The big map's order: right, left, above, below.
    /// </summary>
    public static readonly LabelSide[] BigMapSides =
        { LabelSide.Right, LabelSide.Left, LabelSide.Above, LabelSide.Below };

    /// <summary>
    /// The radar's order: above, below, right, left.
    /// </summary>
    public static readonly LabelSide[] RadarSides =
        { LabelSide.Above, LabelSide.Below, LabelSide.Right, LabelSide.Left };

    /// <summary>How important a map point is; higher keeps its label when labels fight.</summary>
    public static int Priority(PointKind k, bool townHall = false) => k switch
    {
        PointKind.Lode => 100,
        PointKind.Station => 90,
        PointKind.Ranch => 90,
        PointKind.Farm => 80,
        PointKind.Quarter => townHall ? 75 : 60,
        PointKind.Mine => 50,
        PointKind.Sawmill => 40,
        _ => 30,
    };

    /// <summary>True for the points the radar names.</summary>
    public static bool OnRadar(PointKind k) =>
        k == PointKind.Lode || k == PointKind.Ranch || k == PointKind.Station || k == PointKind.Farm;

    /// <summary>Every point the big map names: all but the base.</summary>
    public static bool OnBigMap(PointKind k) => k != PointKind.Base;

    /// <summary>The radar's name for a point.</summary>
    public static string RadarName(PointKind k) =>
        k == PointKind.Lode ? "Lode" : TerritoryRules.Name(k);

    /// <summary>The box where a label sits on <paramref name="side"/> of its icon. Pure geometry, the radar shares it.</summary>
    public static LabelBox BoxFor(LabelRequest r, LabelSide side, float w, float h)
    {
        // The label keeps IconHalf + IconGap off the anchor. Example: an anchor at (100, 50) with
        // IconHalf 8 and a 40×12 box gives clear = 11. Right is then at (111, 44), Left at (49,
        // 44), and Above at (80, 27).
        float clear = r.IconHalf + IconGap;
        return side switch
        {
            LabelSide.Left => new LabelBox(r.X - clear - w, r.Y - h * 0.5f, w, h),
            LabelSide.Above => new LabelBox(r.X - w * 0.5f, r.Y - clear - h, w, h),
            LabelSide.Below => new LabelBox(r.X - w * 0.5f, r.Y + clear, w, h),
            _ => new LabelBox(r.X + clear, r.Y - h * 0.5f, w, h),
        };
    }

    /// <summary>
    /// Place labels (screen space, y-down) in priority order. <paramref name="icons"/> are the
    /// labels' obstacles; <paramref name="fits"/> keeps a box inside the drawn panel (null = anywhere).
    /// Each request carries its own full and short sizes; labels with no short form pass 0 for the
    /// short size. Returns one placement per request, in request order.
    /// </summary>
    public static LabelPlacement[] Place(
        IReadOnlyList<LabelRequest> labels,
        IReadOnlyList<LabelBox> icons,
        IReadOnlyList<LabelSide>? sides,
        Func<LabelBox, bool>? fits = null)
    {
        if (labels == null) throw new ArgumentNullException(nameof(labels));
        // A null or empty side list falls back to the big map's order, so every call tries at
        // least one side.
        if (sides == null || sides.Count == 0) sides = BigMapSides;

        var placed = new LabelPlacement[labels.Count];
        var order = new List<int>(labels.Count);
        // Every slot starts Hidden. A label that fits nowhere comes back hidden, and the pass
        // loop's Shown test relies on this start value.
        for (int i = 0; i < labels.Count; i++) { order.Add(i); placed[i] = new LabelPlacement(LabelSide.Hidden, false, default); }
        // Higher priority places first and claims the space. List.Sort is not stable, so the index
        // tie-break is what keeps equal priorities in caller order.
        order.Sort((a, b) =>
        {
            int byPriority = labels[b].Priority.CompareTo(labels[a].Priority);
            return byPriority != 0 ? byPriority : a.CompareTo(b);                 // ties keep caller order
        });

        var others = new List<LabelBox>(labels.Count);
        foreach (var idx in order)
        {
            LabelRequest req = labels[idx];
            // The short form is tried only after the full form failed on every side. Once a pass
            // places the label, the loop stops.
            for (int pass = 0; pass < 2 && !placed[idx].Shown; pass++)
            {
                float w = pass == 0 ? req.FullW : req.ShortW;
                float h = pass == 0 ? req.FullH : req.ShortH;
                if (w <= 0f || h <= 0f) continue;                                 // no (fitting) short form
                foreach (var side in sides)
                {
                    LabelBox box = BoxFor(req, side, w, h);
                    if (fits != null && !fits(box)) continue;
                    if (Hits(box, others, LabelGap)) continue;                    // never on another placed label
                    if (Hits(box, icons, 0f)) continue;                           // never on top of an icon, this label's own included
                    // Short is set only when the box came from the second pass.
                    placed[idx] = new LabelPlacement(side, pass == 1, box);
                    // Only placed labels become obstacles for the labels after them. The icon list
                    // never grows.
                    others.Add(box);
                    break;
                }
            }
        }
        return placed;
    }

    private static bool Hits(LabelBox box, IReadOnlyList<LabelBox>? others, float gap)
    {
        // A null list counts as no obstacles.
        if (others == null) return false;
        for (int i = 0; i < others.Count; i++) if (box.Overlaps(others[i], gap)) return true;
        return false;
    }
}
