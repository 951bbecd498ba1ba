using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// A kerosene barrel that goes off when it is worn down: a circular blast whose
    /// damage falls off with distance and stops at the field's edge.
    /// </summary>
    public static class KeroseneRules
    {
        /// <summary>
        /// Health, radius and both damage figures are the whole tuning of the barrel; Damage reads
        /// only Radius, FuseSeconds and the two damage numbers.
        /// </summary>
        public const int Health = 40;
        public const float FuseSeconds = 0.6f;
        public const float Radius = 7f;
        public const int PersonDamage = 110;
        public const int BuildingDamage = 120;

        public const string MsgBlast = "Kerosene barrel exploded";

        /// <summary>A blast's damage at <paramref name="distance"/> metres, before soak:
        /// the full number at the barrel, falling to 40 % at the field's edge, and zero
        /// beyond it.</summary>
        public static int Damage(float distance, bool building)
        {
            // A negative distance or one past the radius gives nothing, so a caller may pass any
            // measured distance without clamping it first.
            if (distance < 0f || distance > Radius) return 0;
            // Falls linearly from 1 at the barrel to 0.4 at the edge. At 3.5 m: 1 - 0.6 × 0.5 =
            // 0.7, so a person takes 77 and a building 84; at 7 m, 44 and 48.
            float falloff = 1f - FuseSeconds * (distance / Radius);
            // Rounds half away from zero, so 0.5 always goes up for these positive values rather
            // than to the even neighbour.
            return (int)Math.Round((building ? BuildingDamage : PersonDamage) * falloff, MidpointRounding.AwayFromZero);
        }
    }

    /// <summary>
    /// A water tower trap that falls over in one move and crushes whoever stands in
    /// its path.
    /// </summary>
    public static class WaterTowerRules
    {
        /// <summary>What must be worn down before the tower goes.</summary>
        public const int Health = 420;

        /// <summary>Metres the top travels from standing to down.</summary>
        public const float FallLength = 11f;

        /// <summary>Metres either side of the axis the crushing reaches.</summary>
        public const float HalfWidth = 2.2f;

        public const int CrushDamage = 150;

        /// <summary>Seconds the falling model takes.</summary>
        public const float FallSeconds = 1.4f;

        public const string MsgFell = "A water tower came down";

        /// <summary>Whether a point lies inside the tower's falling path: somewhere along
        /// its length (measured <paramref name="along"/> metres from the end anchored to
        /// the ground), and within <paramref name="across"/> metres of its axis.</summary>
        public static bool Crushed(float along, float across) =>
            along >= 0.5f && along <= FallLength && Math.Abs(across) <= HalfWidth;
    }
}
