using System;

namespace DRAVOLIN.Core;

/// <summary>
/// A team's charter and its telegram: what each doctrine does to costs, to income and to its gunmen, and
/// when a telegram is ready — pure so it is testable without a Unity component.
/// </summary>
public static class DoctrineRules
{
    /// <summary>A telegram recharges in this many seconds (three and a half minutes).</summary>
    public const float TelegramSeconds = 210f;

    /// <summary>
    /// How long the charter choice stays open at the start of a match, in seconds.
    /// </summary>
    public const float ChooseGraceSeconds = 30f;

    /// <summary>The Sheriff's cost factor on defences (25 % less).</summary>
    public const float SheriffDefenceCost = 0.75f;

    /// <summary>The Silver baron's silver factor (20 % more).</summary>
    public const float BaronSilver = 1.2f;

    /// <summary>The Silver baron's coach fare factor (25 % more).</summary>
    public const float BaronCoach = 1.25f;

    /// <summary>The Desperado's gunmen run this much faster (10 %).</summary>
    public const float DesperadoSpeed = 1.1f;

    /// <summary>
    /// How long the Desperado's telegram keeps a sawmill from paying, in seconds.
    /// </summary>
    public const float SawmillFireSeconds = 60f;

    /// <summary>
    /// The feed line the charter is offered with.
    /// </summary>
    public const string MsgChoose = "Choose your charter (1 / 2 / 3)";

    /// <summary>
    /// Said to the team on its choice: {0} the charter, {1} its description.
    /// </summary>
    public const string MsgChosen = "{0} marshal: {1}";

    /// <summary>Told while the telegram is still recharging; {0} the seconds left.</summary>
    public const string MsgNotReady = "The telegraph line is busy – ready in {0} s";

    /// <summary>What the team that sent a telegram is told; {1} the telegram.</summary>
    public const string MsgSentOurs = "Telegram sent: {1}";

    /// <summary>What the other team is told; {0} the sender, {1} the telegram.</summary>
    public const string MsgSentTheirs = "{0} wired a telegram: {1}!";

    /// <summary>True for the three charters; <see cref="Doctrine.None"/> is not one.</summary>
    public static bool IsValid(Doctrine d) =>
        d == Doctrine.Sheriff || d == Doctrine.Baron || d == Doctrine.Desperado;

    /// <summary>
    /// The one telegram a charter owns: the Sheriff calls federal reinforcements, the Silver baron bribes the
    /// outlaws, the Desperado burns the enemy's sawmills. <see cref="Doctrine.None"/> has none.
    /// </summary>
    public static Telegram TelegramOf(Doctrine d) => d switch
    {
        Doctrine.Desperado => Telegram.BurnGrove,
        Doctrine.Baron => Telegram.Bribe,
        Doctrine.Sheriff => Telegram.FederalReinforcements,
        _ => Telegram.None,
    };

    /// <summary>
    /// The buildings the Sheriff's discount applies to: walls, towers, wire and gates.
    /// </summary>
    public static bool IsDefence(BuildingType t) =>
        t == BuildingType.Palisade
        || t == BuildingType.StoneWall
        || t == BuildingType.WoodTower
        || t == BuildingType.StoneTower
        || t == BuildingType.BarbedWire
        || t == BuildingType.WallGate;

    /// <summary>
    /// What <paramref name="type"/> costs a team of <paramref name="techs"/> under <paramref name="d"/>: the
    /// research price, with the Sheriff's discount on defences rounded half up.
    /// A discounted defence costs no food.
    /// </summary>
    public static Cost BuildCost(BuildingType type, byte techs, Doctrine d)
    {
        // The research price comes first, so the Sheriff's discount applies on top of whatever
        // research gives.
        Cost c = ResearchRules.BuildCost(type, techs);
        // Only a Sheriff building a defence changes the price. Every other case returns the
        // research price untouched.
        if (d != Doctrine.Sheriff || !IsDefence(type))
        {
            return c;
        }

        // Example: 150 wood × 0.75 = 112.5, which rounds to 113. Round floors v + 0.5001, so a
        // value a hair under .5 from float error still rounds up. Food is set to 0 rather than
        // discounted.
        return new Cost(
            Round(c.Wood * SheriffDefenceCost),
            Round(c.Stone * SheriffDefenceCost),
            Round(c.Gold * SheriffDefenceCost),
            0);
    }

    /// <summary>
    /// The silver multiplier a doctrine gives mining: 1.2 for the Silver baron, 1 otherwise.
    /// </summary>
    public static float SilverMul(Doctrine d) => d == Doctrine.Baron ? BaronSilver : 1f;

    /// <summary>
    /// The coach's fare with the doctrine applied: the reward times 1.25, rounded half up, for the Silver baron;
    /// the reward unchanged for the other charters.
    /// </summary>
    public static int CoachReward(int reward, Doctrine d)
    {
        // Example: a fare of 50 × 1.25 = 62.5, paid as 63 to the Silver baron.
        return d != Doctrine.Baron ? reward : Round(reward * BaronCoach);
    }

    /// <summary>
    /// Gunman speed multiplier: 1.1 for the Desperado, 1 otherwise.
    /// </summary>
    public static float GunslingerSpeedMul(Doctrine d) => d == Doctrine.Desperado ? DesperadoSpeed : 1f;

    /// <summary>
    /// The era dynamite unlocks in: Wood for the Desperado, Stone otherwise.
    /// </summary>
    public static Era DynamiteEra(Doctrine d) => d == Doctrine.Desperado ? Era.Wood : Era.Stone;

    /// <summary>Rounds half up, with a small safety margin for float error.</summary>
    private static int Round(float v) => (int)Math.Floor(v + 0.5f + 0.0001f);

    /// <summary>
    /// The seconds left before a telegram charged at <paramref name="chargedSince"/> is ready, floored at 0.
    /// </summary>
    public static float TelegramLeft(float chargedSince, float now) =>
        Math.Max(0f, TelegramSeconds - (now - chargedSince));

    /// <summary>Whether a charge made at <paramref name="chargedSince"/> is ready by <paramref name="now"/>.</summary>
    public static bool TelegramReady(float chargedSince, float now) => TelegramLeft(chargedSince, now) <= 0f;

    /// <summary>
    /// The charter an AI marshal takes. Easy always takes the Sheriff; Hard draws between the Silver baron and
    /// the Desperado; otherwise a three-way lot. <paramref name="seed"/> decides the draw.
    /// </summary>
    public static Doctrine ChooseForAi(AiDifficulty difficulty, int seed)
    {
        // Unchecked so the multiply wraps instead of throwing under checked arithmetic. As uint, a
        // negative seed still gives a non-negative key, which keeps the % below in 0..2.
        uint key = unchecked((uint)seed * 0x9E3779B1u);
        switch (difficulty)
        {
            case AiDifficulty.Easy:
                // Easy ignores the seed.
                return Doctrine.Sheriff;
            case AiDifficulty.Hard:
                // Only the key's lowest bit decides between the two.
                return (key & 1) != 0 ? Doctrine.Baron : Doctrine.Desperado;
            default:
                // The cast gives 1, 2 or 3, so those values must be the three charters. ByLot uses
                // the same key, so the same seed draws the same charter there.
                return (Doctrine)(1 + key % 3);
        }
    }

    /// <summary>
    /// The three-way lot for a player who did not choose: one of the three charters from the seed.
    /// </summary>
    public static Doctrine ByLot(int seed) => (Doctrine)(1 + (int)(unchecked((uint)seed * 0x9E3779B1u) % 3));

    /// <summary>The charter's name (empty for none).</summary>
    public static string NameOf(Doctrine d) => d switch
    {
        Doctrine.Desperado => "Desperado",
        Doctrine.Baron => "Silver baron",
        Doctrine.Sheriff => "Sheriff",
        _ => "",
    };

    /// <summary>The Marshal panel line for a charter.</summary>
    public static string DescriptionOf(Doctrine d) => d switch
    {
        Doctrine.Sheriff => "Towers, walls and wire 25 % cheaper · telegram: Federal reinforcements (4 deputies by train)",
        Doctrine.Baron => "Mines and the lode yield 20 % more silver, the stagecoach earns 25 % more · telegram: Bribe (outlaws attack the enemy for 2 min)",
        Doctrine.Desperado => "Gunslingers 10 % faster, dynamite from the frontier town · telegram: Burn the sawmills (the enemy's sawmills give no wood for 60 s)",
        _ => "",
    };

    /// <summary>The telegram's name as the feed and the panel carry it.</summary>
    public static string NameOf(Telegram t) => t switch
    {
        Telegram.BurnGrove => "Burn the sawmills",
        Telegram.Bribe => "Bribe",
        Telegram.FederalReinforcements => "Federal reinforcements",
        _ => "",
    };
}
