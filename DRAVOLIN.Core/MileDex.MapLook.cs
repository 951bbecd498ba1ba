#nullable enable

namespace DRAVOLIN.Core;

/// <summary>
/// Map colour rules.
/// </summary>
public static class SectorLook
{
    /// <summary>The colour a fill wears – blue or red; <see cref="Team.None"/> for anything else.</summary>
    public static Team Colour(Team owner) => owner switch
    {
        Team.Red => Team.Red,
        Team.Blue => Team.Blue,
        _ => Team.None,
    };

    /// <summary>
    /// True when the fill carries stripes: held and cut off.
    /// </summary>
    public static bool Striped(Team owner, bool supplied) =>
        Colour(owner) != Team.None && !supplied;
}
