namespace DRAVOLIN.Core
{
    /// <summary>
    /// What a crippled building looks like (README: 'visible state: healthy, damaged, destroyed').
    /// Battle damage comes in two looks, lightest first: a marked house smokes, a crippled one
    /// burns. Fences, gates and the church's burial wall keep their faces and read by their
    /// markers (README's Building damage section, decision 2026-01-30).
    /// </summary>
    public enum DamageLook : byte
    {
        Whole,
        Smoking,
        Burning,
    }

    /// <summary>
    /// Tunables for the look thresholds: below 0.6 of full health a house smokes, below 0.3 it
    /// burns.
    /// </summary>
    public static class DamageLookRules
    {
        public const float SmokeBelow = 0.6f;
        public const float FireBelow = 0.3f;
        /// <summary>
        /// The margin raises the bar for leaving a look. A burning house burns until 0.35, and a
        /// smoking or burning one only returns to Whole at 0.65.
        /// </summary>
        public const float Hysteresis = 0.05f;  // extra margin to leave the current look

        /// <summary>Only real houses wear the two looks; walls keep their faces and read by their markers.</summary>
        public static bool Shows(BuildingType type)
        {
            // Anything Influence.IsWall reports as a wall never changes its look.
            return !Influence.IsWall(type);
        }

        /// <summary>Look for a health share with an optional hysteresis margin so tiny HP rounding never flickers the mesh.</summary>
        public static DamageLook Of(float healthShare, DamageLook current)
        {
            if (healthShare <= 0f) return DamageLook.Whole;
            float fire = FireBelow + (current == DamageLook.Burning ? Hysteresis : 0f);
            float smoke = SmokeBelow + (current != DamageLook.Whole ? Hysteresis : 0f);
            // Burning is checked first, so a share under both thresholds burns.
            if (healthShare < fire) return DamageLook.Burning;
            if (healthShare < smoke) return DamageLook.Smoking;
            return DamageLook.Whole;
        }
    }
}
