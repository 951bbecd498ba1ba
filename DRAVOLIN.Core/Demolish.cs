using System;

namespace DRAVOLIN.Core;

/// <summary>
/// The demolish order's rules: any building but the camp core can be demolished; only your own; not while
/// an enemy is within <see cref="SafeRadius"/>; and the refund is half of what it cost, scaled by the
/// building's health share.
/// </summary>
public static class Demolish
{
    /// <summary>The safe radius around a building.</summary>
    public const float SafeRadius = 15f;

    /// <summary>The refund's share of what it cost, in percent.</summary>
    public const int RefundPercent = 50;

    /// <summary>
    /// The confirmation a demolish earns; {0} is the refund.
    /// </summary>
    public const string MsgOk = "Building demolished – refunded {0}";

    /// <summary>What a demolish of the camp core is told.</summary>
    public const string MsgCampCore = "The camp core cannot be demolished";

    /// <summary>What a demolish of somebody else's piece is told.</summary>
    public const string MsgNotOwner = "You can only demolish your own buildings";

    /// <summary>What a demolish with an enemy nearby is told.</summary>
    public const string MsgEnemyNearby = "Cannot demolish – enemies nearby";

    /// <summary>
    /// <see cref="DemolishResult.Ok"/> unless the piece is the camp core, not the requester's, already down, or
    /// <paramref name="nearestEnemy"/> is inside <see cref="SafeRadius"/>.
    /// </summary>
    public static DemolishResult Check(
        Team owner, Team requester, bool isCampCore, int currentHealth, float nearestEnemy)
    {
        // Checked before ownership, so even the owner of the camp core gets the camp-core result.
        if (isCampCore)
        {
            return DemolishResult.CampCore;
        }

        // Team.None never owns, so an unowned piece is refused even to a requester of Team.None.
        if (owner == Team.None || owner != requester)
        {
            return DemolishResult.NotOwner;
        }

        // MessageKey has no line for AlreadyDestroyed and returns null for it.
        if (currentHealth <= 0)
        {
            return DemolishResult.AlreadyDestroyed;
        }

        // Strictly less: an enemy at exactly 15 does not block the demolish.
        return nearestEnemy < SafeRadius ? DemolishResult.EnemyNearby : DemolishResult.Ok;
    }

    /// <summary>
    /// The resources a demolish hands back: <see cref="RefundPercent"/> of the construction cost, by the
    /// building's current health over its maximum — full health is the full half, a building at 40 % is 20 %
    /// of its cost, no health is nothing.
    /// </summary>
    public static Cost Refund(BuildingType type, int currentHealth, int maxHealth)
    {
        return Refund(Balance.CostOf(type), currentHealth, maxHealth);
    }

    /// <summary>
    /// <see cref="Refund(BuildingType, int, int)"/> for a building at full health.
    /// </summary>
    public static Cost Refund(BuildingType type)
    {
        // Health is passed as its own maximum, so the refund is the full 50 %.
        return Refund(type, Balance.HealthOf(type), Balance.HealthOf(type));
    }

    /// <summary>
    /// The refund for a piece with a given cost: floor(cost × 50 × hp / (100 × max)) for each material,
    /// with hp clamped to 0..max.
    /// </summary>
    public static Cost Refund(Cost cost, int currentHealth, int maxHealth)
    {
        if (maxHealth <= 0)
        {
            // Thrown before any division by max.
            throw new ArgumentOutOfRangeException(nameof(maxHealth));
        }

        // Clamped, so health above max refunds no more than half and negative health refunds
        // nothing.
        int hp = Math.Max(0, Math.Min(maxHealth, currentHealth));
        return new Cost(
            Part(cost.Wood, hp, maxHealth),
            Part(cost.Stone, hp, maxHealth),
            Part(cost.Gold, hp, maxHealth),
            Part(cost.Food, hp, maxHealth));
    }

    private static int Part(int amount, int hp, int max)
    {
        // The long product avoids int overflow. Integer division floors. Example: wood 200 at 40
        // of 100 health gives 200 × 50 × 40 / 10000 = 40, which is 20 %.
        return (int)((long)amount * RefundPercent * hp / (100L * max));
    }

    /// <summary>The feedback line for a result; null for a result that has none.</summary>
    public static string MessageKey(DemolishResult r) => r switch
    {
        DemolishResult.Ok => MsgOk,
        DemolishResult.CampCore => MsgCampCore,
        DemolishResult.EnemyNearby => MsgEnemyNearby,
        DemolishResult.NotOwner => MsgNotOwner,
        _ => null,
    };
}
