namespace DRAVOLIN.Core
{
    /// <summary>
    /// The camp core's health, the hits it takes to fell, and its alert wording.
    /// Engine-free so a dedicated server can enforce the same health.
    /// </summary>
    public static class FortRules
    {
        /// <summary>Camp-core hit points (v1.24 §1 balance pack): 5000.</summary>
        public const int Health = 5000;
        /// <summary>
        /// Being const, this text is copied into every assembly that references it at compile time,
        /// so a rename only reaches them after they are rebuilt.
        /// </summary>
        public const string Name = "Camp core";
        /// <summary>Alert line, one {0} for the integer bar value.</summary>
        public const string MsgUnderAttack = "Our camp core is under attack! ({0} left)";

        /// <summary>
        /// Melee hits needed to fell the core with one building-hit per hit.
        /// An unarmed or otherwise harmless hit (damage ≤ 0) is unbounded – caller
        /// must not divide it into a stick count, so this returns int.MaxValue.
        /// </summary>
        public static int SticksToFell(int stickDamage) =>
            stickDamage > 0 ? (Health + stickDamage - 1) / stickDamage : int.MaxValue;
    }
}
