#nullable enable
using System;

namespace DRAVOLIN.Core;

/// <summary>
/// The spawn screen's choices and waits.
///
/// The screen only lets people choose. The server checks the same list before it
/// moves anyone.
/// </summary>
public static class SpawnScreenRules
{
    /// <summary>How long after a deployment fell due it is carried out regardless.</summary>
    public const float DeployGrace = 8f;

    /// <summary>How long the body lies watched over before the "R" line says so.</summary>
    public const float DeathLookSeconds = 2.2f;

    /// <summary>The order the list is walked in. Settlement stays first.</summary>
    public static readonly SpawnChoice[] Order =
    {
        SpawnChoice.Settlement,
        SpawnChoice.Camp,
        SpawnChoice.Campfire,
        SpawnChoice.Leader,
    };

    // Words that are part of the game and do not want translating.
    public const string Title = "DEPLOY";
    public const string PlaceHeader = "WHERE TO DEPLOY";
    public const string ClassHeader = "CLASS";
    public const string Settlement = "Settlement (base)";
    public const string Camp = "Forward camp";
    public const string Campfire = "Squad campfire";
    public const string Leader = "At the squad leader ({0})";
    public const string LeaderNone = "At the squad leader";
    public const string NotThere = "not standing";
    public const string DeployIn = "Deploy in";
    public const string Seconds = "{0} s";
    public const string DeployButton = "DEPLOY  ␣";
    public const string Ready = "READY ✓";
    public const string ReadyHint = "You come back the moment the wait is over";
    public const string Keys = "Keys 1–5 class · ↑↓ place · Space deploy · 0 another squad";
    public const string MapHint = "Click a place on the map or in the list";
    public const string Army = "Army: {0} gunmen · {1} doctors";
    public const string EnemyFog = "You see the enemy only where your team sees.";
    public const string Health = "Health";
    public const string Gear = "Gear";
    public const string DeadFor = "dead · {0} s";

    // Map pins.
    public const string Base = "BASE";
    public const string CampShort = "CAMP";
    public const string EnemyBase = "ENEMY";

    /// <summary>Whether a thing to stand at is still there.</summary>
    public static bool Available(SpawnChoice c, bool campOk, bool fireOk, bool leaderOk) => c switch
    {
        SpawnChoice.Camp => campOk,
        SpawnChoice.Campfire => fireOk,
        SpawnChoice.Leader => leaderOk,
        _ => true,
    };

    /// <summary>
    /// The next place in <see cref="Order"/> that exists, walking <paramref name="dir"/> and
    /// skipping past anything that has gone. Lands on Settlement rather than spin.
    /// </summary>
    public static SpawnChoice Step(SpawnChoice from, int dir, bool campOk, bool fireOk, bool leaderOk)
    {
        int n = Order.Length;
        // A choice not in Order is walked from Settlement's slot.
        int at = Array.IndexOf(Order, from);
        if (at < 0)
        {
            at = 0;
        }
        // i runs 1 to n, so every other place is tried before landing back on from. Settlement is
        // always available, so the walk finds a place within one lap.
        for (int i = 1; i <= n; i++)
        {
            // The double modulo keeps the index non-negative when walking backwards. From
            // Settlement with dir −1 it gives (−1 % 4 + 4) % 4 = 3, Leader.
            int k = ((at + (dir * i)) % n + n) % n;
            if (Available(Order[k], campOk, fireOk, leaderOk))
            {
                return Order[k];
            }
        }
        return SpawnChoice.Settlement;
    }

    /// <summary>
    /// Whether a body whose wait has run out is put back: at once when ready, otherwise
    /// <see cref="DeployGrace"/> after it fell due.
    /// </summary>
    public static bool PutBack(bool ready, float secondsSinceDue) =>
        ready || secondsSinceDue >= DeployGrace;
}
