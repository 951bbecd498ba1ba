#nullable enable

namespace DRAVOLIN.Core;

/// <summary>
/// The escort. Deputies follow a squad leader once their marshal allows it.
/// </summary>
public static class EscortRules
{
    // The lines the talk bar shows.
    public const string MsgRecruited = "Escort: {0} deputies ride with you ({1} – fire there, hold {2} 3 s – dismiss)";
    public const string MsgBackupJoined = "The marshal sent you {0} gunmen – they are yours ({1} – fire there, hold {2} 3 s – send back)";
    public const string MsgFull = "Escort is full ({0}/{1})";
    public const string MsgDismissed = "Escort dismissed – the deputies ride back to their posts";
    public const string MsgNoneNear = "No free deputies nearby";
    public const string MsgNoMore = "No more free deputies nearby";
    public const string MsgWithdrawnLeader = "The marshal withdrew the escort – the deputies ride back";
    public const string MsgAllowedSquad = "The marshal allows our squad an escort – the leader takes deputies with {0}";
    public const string MsgWithdrawnSquad = "The marshal withdrew our squad's escort";
    public const string MsgAllowedMarshal = "Squad {0} may take an escort";
    public const string MsgWithdrawnMarshal = "Escort withdrawn from squad {0}";
    public const string HintRecruit = "With me, boys! (escort)";
    public const string HintDismiss = "Hold 3 s – dismiss escort";
    public const string HintFire = "Escort: fire there";
    public const string HudDismissing = "Dismissing escort…";
    public const string KeyRecruit = "Escort: with me, boys! / hold – dismiss";
    public const string KeyFire = "Escort: fire there";
    public const string ButtonAllow = "Allow escort";
    public const string ButtonWithdraw = "Withdraw escort";

    /// <summary>Why a leader may or may not take an escort (<see cref="CanLead"/>); one
    /// code per refusal.</summary>
    public enum Block : byte
    {
        /// <summary>
        /// Zero, so a default Block reads as Ok; MessageKey gives Ok an empty line rather than a
        /// refusal.
        /// </summary>
        Ok = 0,
        NotInSquad = 1,
        /// <summary>In a squad but not its leader.</summary>
        NotLeader = 2,
        /// <summary>The leader, but the marshal has not allowed the squad.</summary>
        NotAllowed = 3,
    }

    /// <summary>
    /// May this body lead a deputy escort right now – pure given the flags the caller
    /// reads off the world.
    /// </summary>
    public static Block CanLead(bool inSquad, bool isLeader, bool allowed)
    {
        // The checks run from broadest to narrowest and the first failure decides. A body in no
        // squad gets NotInSquad whatever isLeader and allowed say, and only a leader is ever told
        // NotAllowed.
        if (!inSquad)
        {
            return Block.NotInSquad;
        }
        if (!isLeader)
        {
            return Block.NotLeader;
        }
        if (!allowed)
        {
            return Block.NotAllowed;
        }
        return Block.Ok;
    }

    /// <summary>The line shown when leading an escort is refused.</summary>
    public static string MessageKey(Block b) => b switch
    {
        Block.NotInSquad => "Only a squad leader leads an escort",
        Block.NotLeader => "Only your squad leader leads an escort",
        Block.NotAllowed => "The marshal has not allowed your squad an escort – ask him (hold Tab, 6)",
        _ => "",
    };

    /// <summary>Whether a squad's bit is set in the marshal's mask.</summary>
    public static bool Allowed(byte mask, int squad) =>
        SquadRules.IsSquad(squad) && (mask & (1 << squad)) != 0;

    /// <summary>The mask with a squad's bit set or cleared;
    /// a squad that does not exist leaves it as it was.</summary>
    public static byte With(byte mask, int squad, bool on)
    {
        // A squad IsSquad rejects leaves the mask alone. Without this check, C# takes a shift
        // count modulo 32, so squad 33 would land on squad 1's bit.
        if (!SquadRules.IsSquad(squad))
        {
            return mask;
        }
        // There is one bit per squad, bit n for squad n. With(5, 1, true) gives 7 and With(5, 0,
        // false) gives 4. The byte can only hold squads 0 to 7, so Allowed is false for any higher
        // squad.
        return (byte)(on ? (mask | (1 << squad)) : (mask & ~(1 << squad)));
    }
}

/// <summary>
/// One request from a squad leader to his marshal: it names its squad and its team.
/// </summary>
public readonly struct SquadCall
{
    public readonly Team Team;
    public readonly int Squad;
    public readonly SquadCallKind Kind;
    /// <summary>The caller's body.</summary>
    public readonly int Leader;
    public readonly float X, Z;
    /// <summary>The caller's clock when the call went out – this is how it ages.</summary>
    public readonly float At;

    public SquadCall(Team team, int squad, SquadCallKind kind, int leader, float x, float z, float at)
    {
        this.Team = team;
        this.Squad = squad;
        this.Kind = kind;
        this.Leader = leader;
        this.X = x;
        this.Z = z;
        this.At = at;
    }
}

/// <summary>
/// The calls a squad leader can make to the marshal, and their answers.
/// </summary>
public static class SquadCallRules
{
    /// <summary>The three calls in their fixed order.</summary>
    public const int KindCount = 3;

    /// <summary>
    /// How long after a call before this leader's next one goes through, so a held key
    /// cannot spam it.
    /// </summary>
    public const float CooldownSeconds = 15f;

    /// <summary>
    /// How long an unanswered call waits at the marshal before it lapses.
    /// </summary>
    public const float ExpireSeconds = 120f;

    // The lines the talk bar shows.
    public const string MsgSent = "Sent to the marshal: {0}";
    public const string MsgTooSoon = "The marshal heard you – again in {0} s";
    public const string MsgNotLeader = "Only the squad leader talks to the marshal";
    public const string MsgNoMarshal = "No marshal to answer";
    /// <summary>
    /// The digits 6, 7 and 8 follow the order of the three kinds, and MessageKey's refusal line
    /// also sends the leader to 6.
    /// </summary>
    public const string HintLeader = "Leader: 6 ask for an escort · 7 awaiting orders · 8 under fire";

    /// <summary>The call's name on the leader's key row and inside his HUD line.</summary>
    public static string Name(SquadCallKind k) => k switch
    {
        SquadCallKind.AskEscort => "Request an escort",
        SquadCallKind.NeedOrders => "Awaiting orders",
        _ => "Under heavy fire",
    };

    /// <summary>One call, told to the marshal.</summary>
    public static string MsgToMarshal(SquadCallKind k) => k switch
    {
        SquadCallKind.AskEscort => "Squad {0} ({1}) asks for an escort · Tab: answer",
        SquadCallKind.NeedOrders => "Squad {0} ({1}) awaits orders · Tab: answer",
        _ => "Squad {0} ({1}) is under heavy fire · Tab: answer",
    };

    /// <summary>The answer as the leader hears it.</summary>
    public static string MsgAnswer(SquadCallKind k, bool yes) => k switch
    {
        SquadCallKind.AskEscort => yes ? "Marshal: escort allowed" : "Marshal: no escort for now",
        SquadCallKind.NeedOrders => yes ? "Marshal: understood – orders on the way"
            : "Marshal: hold your position",
        _ => yes ? "Marshal: help is on the way" : "Marshal: hold on, no help now",
    };

    /// <summary>The marshal's two buttons per kind.</summary>
    public static string ButtonYes(SquadCallKind k) => k switch
    {
        SquadCallKind.AskEscort => "Allow",
        _ => "Understood",
    };

    /// <summary>
    /// Like Name, MsgToMarshal, MsgAnswer and ButtonYes, this sends every kind it does not name to
    /// the default arm. A kind added beyond KindCount's three would quietly borrow the third call's
    /// wording.
    /// </summary>
    public static string ButtonNo(SquadCallKind k) => k switch
    {
        SquadCallKind.AskEscort => "Refuse",
        _ => "Hold on",
    };
}
