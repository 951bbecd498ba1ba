/*
 * Holds the rules state of a match: resource counts, hit points, king candidates and the one king
 * slot per side, plus the outcome. `KingRules.CanHire` asks a `Treasury` whether a hire is
 * affordable. `MatchRules` hands out the king (`Marshal`) role and ends the match on a king's
 * death by crediting the other side through `Factions.Enemy`. `KingDraft` keeps each player in at
 * most one side's pool and picks one at random with a caller-supplied `Random`.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DRAVOLIN.Core;

/// <summary>
/// Resource purse: wood, stone, gold and food.
/// </summary>
public sealed class Treasury
{
    public int Wood { get; private set; }
    public int Stone { get; private set; }
    public int Gold { get; private set; }
    public int Food { get; private set; }

    /// <summary>
    /// The parameter order is wood, gold, stone, food, not the order of the properties, so
    /// positional callers pass gold second.
    /// </summary>
    public Treasury(int wood = 100, int gold = 100, int stone = 0, int food = 100)
    {
        Wood = wood;
        Gold = gold;
        Stone = stone;
        Food = food;
    }

    public bool CanAfford(Cost cost) =>
        Wood >= cost.Wood && Stone >= cost.Stone && Gold >= cost.Gold && Food >= cost.Food;

    /// <summary>
    /// All four amounts are checked before any is subtracted, so a refused spend leaves the purse
    /// unchanged.
    /// </summary>
    public bool TrySpend(Cost cost)
    {
        if (!CanAfford(cost))
        {
            return false;
        }
        Wood -= cost.Wood;
        Stone -= cost.Stone;
        Gold -= cost.Gold;
        Food -= cost.Food;
        return true;
    }

    /// <summary>
    /// Negative fields are skipped, so this overload never lowers a resource; a cost of 5 wood and
    /// -3 gold adds only 5 wood.
    /// </summary>
    public void Add(Cost c)
    {
        if (c.Wood > 0) Wood += c.Wood;
        if (c.Stone > 0) Stone += c.Stone;
        if (c.Gold > 0) Gold += c.Gold;
        if (c.Food > 0) Food += c.Food;
    }

    public void Add(ResourceType type, int amount)
    {
        if (amount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amount));
        }
        switch (type)
        {
            case ResourceType.Wood:
                Wood += amount;
                break;
            case ResourceType.Stone:
                Stone += amount;
                break;
            case ResourceType.Food:
                Food += amount;
                break;
            // Every type other than Wood, Stone and Food is credited as gold.
            default:
                Gold += amount;
                break;
        }
    }
}

/// <summary>
/// Hit points.
/// </summary>
public sealed class Vitality
{
    public int Max { get; }
    public int Current { get; private set; }
    public bool IsDead => Current <= 0;

    public Vitality(int max)
    {
        if (max <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(max));
        }
        Max = max;
        Current = max;
    }

    /// <summary>Damage; returns true when this hit killed.</summary>
    public bool Damage(int amount)
    {
        if (IsDead || amount <= 0)
        {
            return false;
        }
        // The result is clamped at zero: 30 HP hit for 50 becomes 0 and returns true, and any
        // later hit returns false through the IsDead check.
        Current = Math.Max(0, Current - amount);
        return IsDead;
    }

    /// <summary>
    /// Unlike Heal, Restore also works on a dead body, so it is the only way back from zero.
    /// </summary>
    public void Restore() => Current = Max;

    public void Heal(int amount)
    {
        if (IsDead || amount <= 0)
        {
            return;
        }
        Current = Math.Min(Max, Current + amount);
    }
}

/// <summary>
/// King rules: tax, throne regeneration and hiring.
/// </summary>
public static class KingRules
{
    /// <summary>Two plus one per peasant.</summary>
    public static int TaxIncome(int peasants) => 2 + Math.Max(0, peasants);

    /// <summary>Throne regen – 8 HP/s from 5 s out of combat; fractions carry over.</summary>
    public static int ThroneRegen(bool onThrone, float secondsSinceDamage, float deltaTime, ref float carry)
    {
        // Leaving the throne, taking damage within 5 s, or a non-positive delta clears the carried
        // fraction, so partial HP is lost on interruption.
        if (!onThrone || secondsSinceDamage < 5f || deltaTime <= 0f)
        {
            carry = 0f;
            return 0;
        }
        // At 0.1 s frames the carry goes 0.8 (returns 0), then 1.6 (returns 1, keeps 0.6).
        carry += 8f * deltaTime;
        int whole = (int)carry;
        carry -= whole;
        return whole;
    }

    /// <summary>Hire rule: a slot free and the purse good.</summary>
    public static bool CanHire(int current, int max, Treasury? treasury, Cost cost) =>
        current < max && treasury != null && treasury.CanAfford(cost);
}

/// <summary>Team standing.</summary>
public static class Factions
{
    public static bool AreHostile(Team a, Team b)
    {
        if (a == Team.None || b == Team.None)
        {
            return false;
        }
        return a != b;
    }

    public static Team Enemy(this Team kingdom) => kingdom switch
    {
        Team.Red => Team.Blue,
        Team.Blue => Team.Red,
        _ => Team.None,
    };
}

/// <summary>
/// King candidates per side: register, withdraw and resolve.
/// <see cref="Resolve"/> takes the RNG so a test can seed it.
/// </summary>
public sealed class KingDraft
{
    private readonly List<int> _red = new List<int>();
    private readonly List<int> _blue = new List<int>();

    private List<int>? Of(Team t) => t switch
    {
        Team.Blue => _blue,
        Team.Red => _red,
        _ => null,
    };

    /// <summary>
    /// Red and Blue get their live pool, which reflects later changes; any other team gets a new
    /// empty list.
    /// </summary>
    public IReadOnlyList<int> Candidates(Team team) => Of(team) ?? new List<int>();

    public void Register(Team team, int playerId)
    {
        var pool = Of(team);
        if (pool == null)
        {
            return;
        }
        // Withdrawing first removes the player from both sides, so each player appears at most
        // once. Registering again moves the player to the end of the new pool.
        Withdraw(playerId);
        pool.Add(playerId);
    }

    public void Withdraw(int playerId)
    {
        _red.Remove(playerId);
        _blue.Remove(playerId);
    }

    /// <summary>Random pick from the side's candidates (-1 none).</summary>
    public int Resolve(Team team, Random rng)
    {
        var pool = Of(team);
        if (pool == null || pool.Count == 0)
        {
            return -1;
        }
        return pool[rng.Next(pool.Count)];
    }

    public void Clear()
    {
        _red.Clear();
        _blue.Clear();
    }
}

/// <summary>Match rules: one king per side, and the winner.</summary>
public sealed class MatchRules
{
    /// <summary>
    /// Each team is added only when HasKing is false, so it appears at most once.
    /// </summary>
    private readonly List<Team> _kingTaken = new List<Team>();
    public Team Winner { get; private set; } = Team.None;
    public bool IsOver => Winner != Team.None;

    public bool HasKing(Team team) => _kingTaken.Contains(team);

    public Role AssignRole(Team team, Role requested)
    {
        // Only a Marshal request for Red or Blue with a free slot gets Marshal. Every other
        // request, including a refused Marshal, gets Gunslinger.
        if (requested == Role.Marshal && (team == Team.Red || team == Team.Blue) && !HasKing(team))
        {
            _kingTaken.Add(team);
            return Role.Marshal;
        }
        return Role.Gunslinger;
    }

    /// <summary>A king's slot falls free.</summary>
    public void ReleaseKing(Team team) => _kingTaken.Remove(team);

    public void OnKingKilled(Team kingTeam)
    {
        if (IsOver)
        {
            return;
        }
        // The first kill fixes the winner. Enemy maps any team other than Red or Blue to None, so
        // such a kill leaves the match open.
        Winner = Factions.Enemy(kingTeam);
    }

    public void OnVictory(Team winner)
    {
        // Once a winner is set, further calls are ignored, as are winners other than Red or Blue.
        if (IsOver || (winner != Team.Red && winner != Team.Blue))
        {
            return;
        }
        Winner = winner;
    }

    /// <summary>Shortest side. Ties go red.</summary>
    public static Team PickTeam(int redCount, int blueCount) =>
        blueCount >= redCount ? Team.Red : Team.Blue;
}
