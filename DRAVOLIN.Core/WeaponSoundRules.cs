using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Which clip of its group a weapon or a body plays, and at what level.
    ///
    /// The groups are the clip names by weapon, and a pick among them never plays the
    /// same clip twice running.
    /// </summary>
    public static class WeaponSoundRules
    {
        // ===== folders and names =====

        public const string Folder = "Audio/Weapons/";

        /// <summary>Shot clips to choose among, by weapon. None for the knife, which uses
        /// its own samples.</summary>
        public static string[] ShotGroup(WeaponKind kind, bool heavyRifle)
        {
            switch (kind)
            {
                case WeaponKind.Rifle: return heavyRifle ? HeavyRifle : Rifle;
                case WeaponKind.Shotgun: return Shotgun;
                // Callers must handle a null group; Pick alone would return index 0.
                case WeaponKind.Knife: return null;
                default: return Revolver;
            }
        }

        public static string[] ReloadGroup(WeaponKind kind)
        {
            switch (kind)
            {
                case WeaponKind.Rifle: return ReloadRifle;
                case WeaponKind.Shotgun: return ReloadShotgun;
                case WeaponKind.Knife: return null;
                default: return ReloadRevolver;
            }
        }

        public static readonly string[] Revolver =
        {
            "revolver_1", "revolver_2", "revolver_3", "revolver_4",
            "revolver_5", "revolver_6", "revolver_7", "revolver_8",
        };

        public static readonly string[] Rifle = { "rifle_1", "rifle_3", "rifle_4", "rifle_5" };
        public static readonly string[] HeavyRifle = { "rifle_2", "rifle_6", "rifle_7" };
        public static readonly string[] Shotgun =
        {
            "shotgun_1", "shotgun_2", "shotgun_3", "shotgun_4", "shotgun_5", "shotgun_6",
        };
        public static readonly string[] GatlingLoop = { "gatling_loop", "gatling_loop_2" };
        public static readonly string[] CannonFire = { "cannon_fire", "cannon_fire_2", "cannon_fire_3" };
        public static readonly string[] CannonImpact = { "cannon_impact", "cannon_impact_2", "cannon_impact_3" };
        public static readonly string[] DryFire = { "dryfire", "dryfire_2", "dryfire_3", "dryfire_4" };
        public static readonly string[] KnifeSwing =
            { "knife_swing_1", "knife_swing_2", "knife_swing_3", "knife_swing_4", "knife_swing_5" };
        public static readonly string[] KnifeHit =
            { "knife_hit_1", "knife_hit_2", "knife_hit_3", "knife_hit_4", "knife_hit_5", "knife_hit_6" };
        public static readonly string[] ReloadRevolver = { "reload_revolver", "reload_revolver_cylinder" };
        public static readonly string[] ReloadRifle = { "reload_rifle" };
        public static readonly string[] ReloadShotgun = { "reload_shotgun_shell", "reload_shotgun_break", "shotgun_pump" };

        /// <summary>A male body taking a hit – the default for every body that is not female.</summary>
        public static readonly string[] HurtMale =
        {
            "hurt_m_01", "hurt_m_02", "hurt_m_03", "hurt_m_04", "hurt_m_05", "hurt_m_06", "hurt_m_07", "hurt_m_08",
            "hurt_m_09", "hurt_m_10", "hurt_m_11", "hurt_m_12", "hurt_m_13", "hurt_m_14", "hurt_m_15", "hurt_m_16",
            "hurt_m_17", "hurt_m_18", "hurt_m_19", "hurt_m_20",
        };

        /// <summary>A female body taking a hit, of her own group.</summary>
        public static readonly string[] HurtFemale =
        {
            "hurt_f_01", "hurt_f_02", "hurt_f_03", "hurt_f_04",
        };

        /// <summary>The group a body of this gender is hit with.</summary>
        public static string[] HurtGroup(bool female) => female ? HurtFemale : HurtMale;

        /// <summary>How close a body must be for its hit to be heard, in metres.</summary>
        public const float HurtHearMetres = 28f;

        /// <summary>How loud a hit is played.</summary>
        public const float HurtVolume = 0.8f;

        /// <summary>Least seconds between two of the same body's hits.</summary>
        public const float HurtMinGap = 0.45f;

        /// <summary>Whether a body that was hurt at <paramref name="lastAt"/> ("less than
        /// zero" for never) is due its next hit at <paramref name="now"/>.</summary>
        public static bool HurtDue(float now, float lastAt) => lastAt < 0f || now - lastAt >= HurtMinGap;

        public const string GatlingStart = "gatling_start";
        public const string GatlingEnd = "gatling_end";

        // ===== playing one =====

        /// <summary>Pitch wobble so a clip never plays twice exactly alike: ±4 %.</summary>
        public const float PitchJitter = 0.04f;

        /// <summary>Loudness wobble so a clip never plays twice at the same level: ±1.5 dB.</summary>
        public const float VolumeJitterDb = 1.5f;

        /// <summary>Gain of an amount in decibels.</summary>
        public static float Gain(float db) => (float)Math.Pow(10.0, db / 20.0);

        /// <summary>
        /// The clip of a group to play next, from a roll in [0, 1): any of them, but never
        /// the one played last.
        /// </summary>
        public static int Pick(int count, int last, float random01)
        {
            // An empty group also returns 0, so a caller must not index an empty array with the
            // result.
            if (count <= 1) return 0;
            // A last index outside the group, -1 included, is treated as no previous clip.
            bool hasLast = last >= 0 && last < count;
            // The clips a random pick may fall on: all of them, or – when one was played
            // already – all but that one.
            int range = hasLast ? count - 1 : count;
            // The clamp keeps a roll of exactly 1 or a negative roll on a valid index.
            int pick = Math.Min(range - 1, Math.Max(0, (int)(random01 * range)));
            if (!hasLast) return pick;
            // Shift past the last pick rather than re-rolling, so the roll is exact.
            return pick < last ? pick : pick + 1;
        }
    }
}
