namespace DRAVOLIN.Core {
    /// <summary>
    /// Ammo is finite. Each class carries a small pouch, an empty mag forces a reload out of that
    /// pouch, and the pouch only comes back at set places: a settlement, a camp, a wagon, a supply
    /// crate or a store.
    /// </summary>
    public static class AmmoRules {
        /// <summary>Pouch for a weapon that is not the class's own.</summary>
        public const int SidearmPouch = 12;

        /// <summary>
        /// Soft ramp inside the settlement / camp areas: rounds per second. Slow enough that the pouch
        /// is meant to be spent under fire: the refill belongs to the safe moment between fights, not
        /// as the answer to one.
        /// </summary>
        public const int RefillPerSecond = 12;

        public const float SettlementRadius = 30f;
        public const float CampRadius = 15f;
        public const float WagonRadius = 8f;
        public const float CrateRadius = 3.5f;
        public const float StoreRadius = 6.5f;

        /// <summary>Rounds go into the mag between these fractions of the reload bar (the rest is inspect and put-away).</summary>
        public const float ReloadLoadFrom = 0.18f;
        public const float ReloadLoadTo = 0.86f;

        public const string MsgOut = "Out of ammo – resupply in the settlement, at a camp or a crate (T: ask the marshal)";
        public const string MsgRestocking = "Restocking ammo…";

        /// <summary>
        /// Class pouch for a class's own weapon. A class not listed here falls to the default of
        /// 36.
        /// </summary>
        public static int Pouch(GunslingerClass c)
        {
            switch (c) {
                case GunslingerClass.Sharpshooter: return 30;
                case GunslingerClass.Dynamiter:    return 1;
                case GunslingerClass.Doc:          return 24;   // two 12-shot boxes
                case GunslingerClass.Gunner:       return 60;   // five 12-round belts
                case GunslingerClass.Shotgunner:   return 24;   // two 12-shell boxes
                default:                           return 36;   // Gunslinger, Sheriff: three 12-round boxes
            }
        }

        /// <summary>
        /// The pouch per weapon the class carries right now: melee weapons no pouch at all, any weapon
        /// other than the class's own (the revolver where the class has none) the sidearm pouch, the
        /// own weapon the class pouch. Pure and testable.
        /// </summary>
        public static int Pouch(GunslingerClass c, WeaponKind w)
        {
            if (WeaponStats.IsMelee(w)) return 0;
            var own = ClassRules.OwnWeapon(c);
            // A class with no own weapon counts the revolver as its own, so the revolver gets the
            // class pouch and every other gun gets the sidearm pouch.
            if ((own ?? WeaponKind.Revolver) != w) return SidearmPouch;
            return Pouch(c);
        }

        /// <summary>The number of rounds to move out of the pouch on reload.</summary>
        public static int ReloadTake(int rounds, int size, int reserve)
        {
            // Example: size 6, 2 rounds in, reserve 3: need 4, take 3. A full or overfull mag, or
            // an empty pouch, takes nothing.
            int need = size - rounds;
            if (need <= 0 || reserve <= 0) return 0;
            return need < reserve ? need : reserve;
        }

        private static float Loading01(float progress01)
        {
            // Maps the reload bar onto the loading window: 0 up to 0.18, 1 from 0.86, linear
            // between (0.52 gives 0.5).
            if (progress01 <= ReloadLoadFrom) return 0f;
            if (progress01 >= ReloadLoadTo) return 1f;
            return (progress01 - ReloadLoadFrom) / (ReloadLoadTo - ReloadLoadFrom);
        }

        /// <summary>How many of the <paramref name="take"/> rounds are in the mag at this moment.</summary>
        public static int ReloadRoundsIn(float progress01, int take)
        {
            if (take <= 0) return 0;
            // The 1e-4 keeps float error such as 5.9999 from truncating away a round. The clamp
            // then holds the result to 0..take.
            int n = (int)(Loading01(progress01) * take + 1e-4f);
            return n < 0 ? 0 : (n > take ? take : n);
        }

        /// <summary>
        /// The bump of the loading motion for the current round (0..1, periodic per round): a squared
        /// sine that rests at the start and the end of each round.
        /// </summary>
        public static float ReloadBump(float progress01, int take)
        {
            if (take <= 0) return 0f;
            float l = Loading01(progress01);
            if (l <= 0f || l >= 1f) return 0f;
            // x counts rounds loaded so far, and phase is the fraction into the current one. With
            // take 6 and l 0.5, x is 3.0 and the bump is 0. With x 3.5 the bump is 1.
            float x = l * take;
            float phase = (float)(x - System.Math.Floor(x));
            float s = (float)System.Math.Sin(phase * System.Math.PI);
            return s * s;
        }

        /// <summary>
        /// Fractional accumulator: returns the full rounds and keeps the fraction in <paramref name="carry"/>
        /// (otherwise a second would be lost).
        /// </summary>
        public static int RefillFor(float dt, int reserve, int max, ref float carry)
        {
            // Resetting carry while full or paused stops a stale fraction from handing out an
            // extra round later.
            if (dt <= 0f || reserve >= max) { carry = 0f; return 0; }
            // At 12 rounds/s and dt 0.05, each frame adds 0.6. Two frames give 1 round and keep
            // 0.2.
            carry += RefillPerSecond * dt;
            int give = (int)carry;
            carry -= give;
            // Whole rounds beyond the pouch's room are dropped, not carried over.
            if (give > max - reserve) give = max - reserve;
            return give;
        }
    }
}
