namespace DRAVOLIN.Core
{
    // The medkit is a consumable: a bought unlock (one armory bit) with charges of its own,
    // 1 per life and refilled on respawn. No cooldown: the charge is the only limit.
    public static class MedkitRules
    {
        /// <summary>
        /// The value of the bit, not its index.
        /// </summary>
        public const byte Bit = 8; // armory mask bit value 8 = the medkit
        public const Era RequiredEra = Era.Wood;
        public const int Charges = 1;
        public const int HealAmount = 50;
        public const float HealSeconds = 3f;

        /// <summary>
        /// Arguments are passed in Cost's own constructor order.
        /// </summary>
        public static readonly Cost UnlockCost = new Cost(0, 30, 60, 0);

        public static bool IsUnlocked(byte armoryMask)
        {
            return (armoryMask & Bit) != 0;
        }

        public static bool CanUnlock(Era era, byte armoryMask, Treasury treasury)
        {
            // A kit already owned cannot be bought twice, and a null treasury never unlocks.
            return !IsUnlocked(armoryMask) && era >= RequiredEra && treasury != null && treasury.CanAfford(UnlockCost);
        }

        public static bool TryUnlock(ArmoryState armory, Era era, Treasury treasury)
        {
            if (armory == null || !CanUnlock(era, armory.Mask, treasury))
            {
                return false;
            }
            // Spending is checked again; on failure the mask stays unchanged.
            if (!treasury.TrySpend(UnlockCost))
            {
                return false;
            }
            // ORs the bit in, leaving other armory bits as they were.
            armory.SetMask((byte)(armory.Mask | Bit));
            return true;
        }
    }

    // One medkit-use lifecycle:
    // Start spends one charge (fails at 0 charges or full HP), Tick heals HealAmount over
    // HealSeconds from the real dt, damage stops it WITHOUT refunding the charge, Refill sets
    // the charges at the respawn and stops any use in progress.
    public sealed class MedkitUse
    {
        private float _elapsed;
        private int _healed;

        public int Charges { get; private set; }
        public bool Active { get; private set; }

        // For the caller's progress bar (0..1 of the 3 s).
        public float Progress01
        {
            get
            {
                if (!Active)
                {
                    return 0f;
                }
                float p = _elapsed / MedkitRules.HealSeconds;
                return p > 1f ? 1f : p;
            }
        }

        public MedkitUse(int charges = MedkitRules.Charges)
        {
            // Negative counts become 0 charges.
            Charges = charges < 0 ? 0 : charges;
        }

        // The respawn hook: 1 charge when the caller gives no amount.
        public void Refill()
        {
            Refill(1);
        }

        public void Refill(int charges)
        {
            Charges = charges < 0 ? 0 : charges;
            // Stop also cancels a heal in progress, so a respawn never finishes the previous
            // life's heal.
            Stop();
        }

        // Fails at 0 charges or full HP - unless FORCED (forOthers): healing someone else, the
        // user's own health is no barrier.
        public bool Start(int health, int maxHealth, bool forOthers = false)
        {
            // A dead user (health 0 or below) can never start, even with forOthers.
            if (Active || Charges <= 0 || health <= 0 || (health >= maxHealth && !forOthers))
            {
                return false;
            }
            // The charge is spent at start, so damage later never gives it back.
            Charges--;
            Active = true;
            _elapsed = 0f;
            _healed = 0;
            return true;
        }

        // Amount healed this frame (the caller adds it up to HealthMax). Any damage stops it.
        public int Tick(float dt, bool damaged)
        {
            if (!Active)
            {
                return 0;
            }
            if (damaged)
            {
                Stop();
                return 0;
            }
            // Negative dt cannot wind the heal backwards.
            if (dt > 0f)
            {
                _elapsed += dt;
            }
            float p = _elapsed / MedkitRules.HealSeconds;
            if (p > 1f)
            {
                p = 1f;
            }
            // Returns only the gain since the last tick, so truncation never loses points: at 1 s
            // steps it yields 16, 17 and 17, which make 50.
            int healedNow = (int)(MedkitRules.HealAmount * p);
            int delta = healedNow - _healed;
            _healed = healedNow;
            // Stops only once the full time has passed, after the last delta has been returned.
            if (_elapsed >= MedkitRules.HealSeconds)
            {
                Stop();
            }
            return delta;
        }

        public void Stop()
        {
            Active = false;
            _elapsed = 0f;
            _healed = 0;
        }
    }
}
