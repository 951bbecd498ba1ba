using System.Collections.Generic;

namespace DRAVOLIN.Core;

/// <summary>
/// The scoreboard's standings: who sorts above whom, what a team's line on the table is, and who is the MVP.
/// Net and Unity free so the order can be tested.
/// </summary>
public static class ScoreRules
{
    /// <summary>
    /// The board's order: more kills first, then more assists, then more captures, then fewer deaths,
    /// then name (ordinal).
    /// </summary>
    public static int Compare(ScoreLine a, ScoreLine b)
    {
        if (a.Kills != b.Kills)
        {
            // Operands are swapped so higher counts sort first. The assist and capture checks
            // below do the same.
            return b.Kills.CompareTo(a.Kills);
        }

        if (a.Assists != b.Assists)
        {
            return b.Assists.CompareTo(a.Assists);
        }

        if (a.Captures != b.Captures)
        {
            return b.Captures.CompareTo(a.Captures);
        }

        if (a.Deaths != b.Deaths)
        {
            // Not swapped: fewer deaths sort first.
            return a.Deaths.CompareTo(b.Deaths);
        }

        // A null name counts as empty. Ordinal is case-sensitive and independent of culture.
        return string.CompareOrdinal(a.Name ?? "", b.Name ?? "");
    }

    /// <summary>
    /// The squad board's order: the Marshal's line first, then by squad, then the same rule as
    /// <see cref="Compare"/>.
    /// </summary>
    public static int CompareBySquad(ScoreLine a, ScoreLine b)
    {
        if (a.IsMarshal != b.IsMarshal)
        {
            // Marshal lines come first. Two Marshals fall through to the squad order.
            return a.IsMarshal ? -1 : 1;
        }

        if (a.Squad != b.Squad)
        {
            return a.Squad.CompareTo(b.Squad);
        }

        return Compare(a, b);
    }

    /// <summary>
    /// A team's line on the scoreboard: the sum of its gunmen's stats.
    /// A team with nobody in it is a zero line, not an error.
    /// </summary>
    public static ScoreLine Total(IReadOnlyList<ScoreLine> lines, Team team)
    {
        // Only Team is set, so the total's name stays at its default.
        ScoreLine total = new() { Team = team };
        foreach (ScoreLine line in lines)
        {
            if (line.Team != team)
            {
                continue;
            }

            total.Kills += line.Kills;
            total.Deaths += line.Deaths;
            total.Assists += line.Assists;
            total.Captures += line.Captures;
            total.Orders += line.Orders;
        }

        return total;
    }

    /// <summary>
    /// The index of the match's MVP: most kills, then fewest deaths, then most assists; the first line wins a
    /// full tie. Nobody with a kill is -1 rather than whoever sits in slot zero.
    /// </summary>
    public static int Mvp(IReadOnlyList<ScoreLine> lines)
    {
        int best = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            ScoreLine line = lines[i];
            // Lines without a kill are never candidates, so a match with no kills gives -1.
            if (line.Kills <= 0)
            {
                continue;
            }

            if (best < 0)
            {
                best = i;
                continue;
            }

            ScoreLine b = lines[best];
            // Unlike the board order, deaths come before assists here. Every test is strict, so
            // the earlier line keeps a full tie.
            if (line.Kills > b.Kills || (line.Kills == b.Kills && (line.Deaths < b.Deaths || (line.Deaths == b.Deaths && line.Assists > b.Assists))))
            {
                best = i;
            }
        }

        return best;
    }
}
