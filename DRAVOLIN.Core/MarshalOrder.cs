using System;

namespace DRAVOLIN.Core
{
    /// <summary>The marshal's official order and its reward (pure; offline-playable).</summary>
    public static class MarshalOrderRules
    {
        // 35 m: a spot this close to a marker is that marker's own place.
        public const float SnapRadius = 35f;
        // How long the player has to get it done.
        public const float TakeSeconds = 240f;
        public const float HoldSeconds = 150f;
        public const float MinStandSeconds = 10f;   // and how long a gunslinger has to be THERE
        public const float ReplaceAfterSeconds = 5f; // or a fresh order may replace it
        public const float AfterEndSeconds = 10f;   // the marshal on an order that just ENDED
        public const float AfterPaidSeconds = 45f;  // the marshal on an order that PAID
        public const float CreditRadius = 25f;       // a gunslinger "there" for the payout
        public const float ThreatRadius = 43f;       // an enemy near the place = a hold is under attack
        public const int OrderPoints = 3;
        // A fulfilled order sends a deputy out to hold the place.
        public const bool SendsDeputy = true;
        // How long an ARMED marshal's gunslingers follow the order before the AI "looks at it".
        public const float AiLookSeconds = 20f;
        // The same for the FIRST order of the match.
        public const float AiFirstLookSeconds = 35f;

        /// <summary>
        /// {0} in these four messages is the place being ordered.
        /// </summary>
        public const string MsgTake = "Marshal's order: take {0}";
        public const string MsgHold = "Marshal's order: hold {0}";
        public const string MsgGivenTake = "Order to your gunslingers: take {0}";
        public const string MsgGivenHold = "Order to your gunslingers: hold {0}";
        /// <summary>
        /// Labels take three arguments: the place, then two more values supplied by the caller.
        /// </summary>
        public const string LabelTake = "★ ORDER: take {0} · {1} · {2}";
        public const string LabelHold = "★ ORDER: hold {0} · {1} · {2}";

        public const string MsgDone = "Order fulfilled: {0} · the camp gets +{1} $ and +{2} silver";
        public const string MsgDoneDeputy = "Order fulfilled: {0} · the camp gets +{1} $ and +{2} silver, a deputy rides out to hold it";
        public const string MsgDoneBy = "{1} fulfilled your order: {0} · +{2} $ and +{3} silver";
        public const string MsgThanks = "The marshal's thanks: you are patched up and resupplied";
        public const string MsgUnpaid = "{0} is ours, but not by the order – no reward";
        public const string MsgExpired = "The marshal's order ran out: {0}";
        public const string MsgLost = "Order failed: we lost {0}";
        public const string MsgQuiet = "All quiet at {0} – the order is over";

        /// <summary>
        /// Only attack and defend markers can become an official order. Every other marker kind
        /// returns false.
        /// </summary>
        public static bool CanBeOrder(MarkerKind mark)
        {
            return mark == MarkerKind.Attack || mark == MarkerKind.Defend;
        }

        // Their own place is held, anyone else's is taken.
        public static MarshalOrderKind KindFor(Team team, Team owner)
        {
            // This only compares the two values. When the owner equals the receiving team,
            // including two equal Team.None values, the result is Hold. Any other owner gives
            // Take.
            return owner == team ? MarshalOrderKind.Hold : MarshalOrderKind.Take;
        }

        public static float SecondsFor(MarshalOrderKind kind)
        {
            // Any kind other than Hold gets the take time, so Take has 240 s and Hold has 150 s.
            return kind == MarshalOrderKind.Hold ? HoldSeconds : TakeSeconds;
        }

        // Only a fulfilled order pays; the rest say why not.
        public static bool Pays(MarshalOrderEnd end)
        {
            // Done is the only paying end. It also selects the longer marshal pause in
            // MarshalOrderBoard.Ended.
            return end == MarshalOrderEnd.Done;
        }

        // Human telling vs AI telling – the same order, different ears.
        public static string MsgFor(MarshalOrderKind kind, bool marshal)
        {
            // marshal = true gives the wording addressed to the ordering marshal. false gives the
            // wording everyone else hears.
            return kind == MarshalOrderKind.Hold
                ? (marshal ? MsgGivenHold : MsgHold)
                : (marshal ? MsgGivenTake : MsgTake);
        }

        public static string LabelFor(MarshalOrderKind kind)
        {
            return kind == MarshalOrderKind.Hold ? LabelHold : LabelTake;
        }

        // The message for an order that ended without pay, per reason.
        public static string EndKey(MarshalOrderEnd end)
        {
            // Done and None have no message here and fall through to the empty string.
            switch (end)
            {
                case MarshalOrderEnd.Unpaid:
                    return MsgUnpaid;
                case MarshalOrderEnd.Expired:
                    return MsgExpired;
                case MarshalOrderEnd.Lost:
                    return MsgLost;
                case MarshalOrderEnd.Quiet:
                    return MsgQuiet;
                default:
                    return "";
            }
        }

        // Manpower is the dead currency; gold and silver always can help.
        public static readonly Cost Reward = new Cost(0, 25, 60, 0);
    }

    /// <summary>One marshal's official order.</summary>
    public sealed class MarshalOrder
    {
        public bool Active { get; private set; }
        public MarshalOrderKind Kind { get; private set; }
        public float X { get; private set; }
        public float Z { get; private set; }
        public float GivenAt { get; private set; }
        public bool Defended { get; private set; } // a hold that was attacked

        /// <summary>
        /// Giving an order overwrites any running one outright and resets the Defended flag.
        /// Cooldowns are kept by MarshalOrderBoard, not here.
        /// </summary>
        public void Give(MarshalOrderKind kind, float x, float z, float now)
        {
            Active = true;
            Kind = kind;
            X = x;
            Z = z;
            GivenAt = now;
            Defended = false;
        }

        /// <summary>
        /// Only Active is cleared. Kind, position and GivenAt keep their last values until the next
        /// Give.
        /// </summary>
        public void Clear()
        {
            Active = false;
        }

        /// <summary>
        /// Example: a Hold given at 100 s, asked at 200 s, has 150 - 100 = 50 s left. The result
        /// never goes below 0, and an inactive order always reports 0.
        /// </summary>
        public float SecondsLeft(float now)
        {
            if (!Active)
            {
                return 0f;
            }
            return Math.Max(0f, MarshalOrderRules.SecondsFor(Kind) - (now - GivenAt));
        }

        public bool IsSame(MarshalOrderKind kind, float x, float z)
        {
            // The squared distance is under 1, so the two spots must be within 1 m. The square
            // root is never taken.
            return Active && Kind == kind && (X - x) * (X - x) + (Z - z) * (Z - z) < 1f;
        }

        // ours: the receiving team holds the place RIGHT NOW.
        public MarshalOrderEnd Tick(float now, bool ours, bool gunslingerThere, bool enemyNear)
        {
            if (!Active)
            {
                return MarshalOrderEnd.None;
            }
            float age = now - GivenAt;
            // For a take, capture is checked before expiry. A capture on the very tick the time
            // runs out still counts.
            if (Kind == MarshalOrderKind.Take)
            {
                if (ours)
                {
                    Active = false;
                    // A capture always ends the order. It pays only if the order is at least 10 s
                    // old and a gunslinger is on the spot. Otherwise it ends Unpaid.
                    return age >= MarshalOrderRules.MinStandSeconds && gunslingerThere
                        ? MarshalOrderEnd.Done
                        : MarshalOrderEnd.Unpaid;
                }
                if (age >= MarshalOrderRules.TakeSeconds)
                {
                    Active = false;
                    return MarshalOrderEnd.Expired;
                }
                return MarshalOrderEnd.None;
            }
            // A hold that is no longer ours fails at once. This happens before the defence and
            // expiry checks, so a lost place can never pay.
            if (!ours)
            {
                Active = false;
                return MarshalOrderEnd.Lost;
            }
            // Defended latches. One tick with an enemy near and a gunslinger present is enough,
            // even if the attack is long over when the time runs out.
            if (enemyNear && gunslingerThere)
            {
                Defended = true;
            }
            if (age >= MarshalOrderRules.HoldSeconds)
            {
                Active = false;
                // A hold pays only at the end of its full 150 s, and only if it was ever defended.
                // A hold nobody attacked ends Quiet.
                return Defended ? MarshalOrderEnd.Done : MarshalOrderEnd.Quiet;
            }
            return MarshalOrderEnd.None;
        }
    }

    /// <summary>Both teams' orders + how soon each marshal may give another.</summary>
    public sealed class MarshalOrderBoard
    {
        private readonly MarshalOrder _red = new MarshalOrder();
        private readonly MarshalOrder _blue = new MarshalOrder();
        private float _redNextAt;
        private float _blueNextAt;

        public MarshalOrder Of(Team team)
        {
            switch (team)
            {
                case Team.Blue: return _blue;
                case Team.Red: return _red;
                // Team.None and any other value get no order. Callers of Of must handle null.
                default: return null;
            }
        }

        // A marshal waits out the pause after his last order ended; a running order may only
        // be replaced once it is a few seconds old.
        public bool CanGive(Team team, float now)
        {
            // A null order, meaning a team that is not Red or Blue, can never give.
            MarshalOrder o = Of(team);
            return o != null
                && now >= (team == Team.Red ? _redNextAt : _blueNextAt)
                && (!o.Active || now - o.GivenAt >= MarshalOrderRules.ReplaceAfterSeconds);
        }

        /// <summary>
        /// Replacing a running order does not start a pause. Only Ended sets the next allowed time.
        /// </summary>
        public bool Give(Team team, MarshalOrderKind kind, float x, float z, float now)
        {
            if (!CanGive(team, now))
            {
                return false;
            }
            Of(team).Give(kind, x, z, now);
            return true;
        }

        public void Ended(Team team, MarshalOrderEnd end, float now)
        {
            // Example: an order paid at 300 s blocks that marshal until 345 s. Any other end
            // blocks him until 310 s.
            float wait = MarshalOrderRules.Pays(end)
                ? MarshalOrderRules.AfterPaidSeconds
                : MarshalOrderRules.AfterEndSeconds;
            // Teams other than Red and Blue are ignored.
            if (team == Team.Red)
            {
                _redNextAt = now + wait;
            }
            else if (team == Team.Blue)
            {
                _blueNextAt = now + wait;
            }
        }

        public void Reset()
        {
            _red.Clear();
            _blue.Clear();
            // Zeroing the next-allowed times lets both marshals give orders at once from match
            // time 0.
            _redNextAt = 0f;
            _blueNextAt = 0f;
        }
    }
}
