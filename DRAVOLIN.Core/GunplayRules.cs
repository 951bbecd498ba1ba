using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Numeric gunplay rules shared by client and dedicated server. Authority-owned
    /// server tuning stays server-only; this file contains deterministic rules that both
    /// sides need to interpret the same weapon, spread, and rewind state.
    /// </summary>
    public static class GunplayRules
    {
        /// <summary>Headshot multiplier for the shotgun.</summary>
        public const float ShotgunHeadshotMul = 1.5f;
        /// <summary>Revolver damage steps from full to half between these distances, in metres.</summary>
        public const float RevolverFullTo = 30f;
        public const float RevolverHalfAt = 70f;
        /// <summary>Aiming costs 40 percent of the shooter's walk speed – a gunslinger gives something up for sighting.</summary>
        public const float AimMoveMul = 0.6f;
        /// <summary>Crouching costs 50 percent of the shooter's walk speed.</summary>
        public const float CrouchSpeedMul = 0.5f;
        /// <summary>Body capsule sampled by hitscan: standing 1.85 m and crouched 1.25 m tall.</summary>
        public const float StandHeight = 1.85f;
        public const float CrouchHeight = 1.25f;
        /// <summary>A crouched gunslinger shoots steadier: this multiplies his gun spread.</summary>
        public const float CrouchSpreadMul = 0.7f;
        /// <summary>Lean shifts a crouched/standing gunslinger sideways up to 38 cm.</summary>
        public const float LeanOffset = 0.38f;
        /// <summary>Lean rolls the shooter's 3D body up to 12 degrees for peripheral observers.</summary>
        public const float LeanRollDegrees = 12f;
        /// <summary>Leaned aiming and walking applies a 40 percent penalty.</summary>
        public const float LeanSpeedMul = 0.6f;
        /// <summary>Lag-compensation cap: about 400 ms at the 30 Hz simulation rate.</summary>
        public const int MaxRewindTicks = 12;

        /// <summary>Headshot multiplier by weapon: ×2 everywhere, ×1.5 for the shotgun.</summary>
        public static float HeadshotMul(WeaponKind kind) => kind == WeaponKind.Shotgun ? ShotgunHeadshotMul : 2f;

        /// <summary>Hitscan hit damage in hearts.</summary>
        public static int Damage(int baseDamage, bool headshot, WeaponKind kind) =>
            headshot ? (int)Math.Round(baseDamage * HeadshotMul(kind), MidpointRounding.AwayFromZero) : baseDamage;

        /// <summary>Range damage factor: the revolver falls from full to half between 30 and 70 m; every other ranged weapon is flat.</summary>
        public static float Falloff(WeaponKind kind, float distance)
        {
            if (kind != WeaponKind.Revolver || distance <= RevolverFullTo) return 1f;
            if (distance >= RevolverHalfAt) return 0.5f;
            // Linear between the two distances. Example: 50 m gives 0.75.
            return 1f - 0.5f * ((distance - RevolverFullTo) / (RevolverHalfAt - RevolverFullTo));
        }

        /// <summary>Hitscan damage after the distance falloff, at least 1 heart so an armed hit stays armed at the edge; leaves damage ≤ 0 untouched.</summary>
        public static int AtDistance(int damage, WeaponKind kind, float distance)
        {
            if (damage <= 0) return damage;
            // Halves round away from zero. Example: 3 damage at 70 m is 1.5, which becomes 2.
            var d = (int)Math.Round(damage * Falloff(kind, distance), MidpointRounding.AwayFromZero);
            return Math.Max(1, d);
        }

        /// <summary>Spread added when a human shooter is not aiming.</summary>
        public static float HipSpread(WeaponKind kind) => kind switch
        {
            WeaponKind.Rifle or WeaponKind.Shotgun => 1.8f,
            WeaponKind.Revolver => 1.1f,
            _ => 0f,
        };

        /// <summary>Spread multiplier at full walk speed while aiming; the rifle's scope keeps it low.</summary>
        public static float AimMoveSpread(WeaponKind kind) => kind != WeaponKind.Rifle ? CrouchSpreadMul : 0.15f;

        /// <summary>Total cone half-angle in degrees before recoil: base + hip-fire bloom, aim scaling, walk bloom (0..1.6 m/s), airborne bloom.</summary>
        public static float Spread(WeaponKind kind, float baseCone, bool aiming, float move01, bool airborne)
        {
            // Melee has no cone, whatever the stance or motion.
            if (WeaponStats.IsMelee(kind)) return 0f;
            var spread = baseCone + (aiming ? 0f : HipSpread(kind));
            // An aimed shotgun narrows by a fifth. The walk and airborne bloom added afterwards
            // are not scaled by this.
            if (aiming) spread *= kind == WeaponKind.Shotgun ? 0.8f : 1f;
            // Values above 1.6 are cut, and negative values count as 0.
            move01 = Math.Clamp(move01, 0f, 1.6f);
            // Example: a revolver with base 1, hip-fired at move 1, gives 1 + 1.1 + 2.2 = 4.3.
            spread += move01 * (aiming ? AimMoveSpread(kind) : 2.2f);
            // The airborne penalty is a flat 4, whether aiming or not.
            if (airborne) spread += 4f;
            return spread;
        }

        /// <summary>Recoil per shot, added as a vertical and sideways offset – shotgun the hardest, reduced while aiming.</summary>
        public static float Recoil(WeaponKind kind, bool aiming)
        {
            var r = kind switch
            {
                WeaponKind.Shotgun => 3.8f,
                WeaponKind.Rifle => 2.6f,
                _ => 1.6f,
            };
            // Aimed recoil reuses the 0.7 factor. Example: a rifle goes from 2.6 to 1.82.
            return aiming ? r * CrouchSpreadMul : r;
        }

        /// <summary>Aim zoom as a field-of-view multiplier: shotgun 0.85, revolver 0.75, rifle 0.55 (the scope).</summary>
        public static float AimFovMul(WeaponKind kind) => kind switch
        {
            WeaponKind.Shotgun => 0.85f,
            WeaponKind.Rifle => 0.55f,
            _ => 0.75f,
        };

        /// <summary>Spread multiplier for the gunslinger's stance: a crouched man shoots steadier.</summary>
        public static float PoseSpreadMul(bool crouched) => crouched ? CrouchSpreadMul : 1f;

        /// <summary>Lean as a sign: −1 left, 0 centred, +1 right (centred if both keys are down).</summary>
        public static int LeanOf(bool left, bool right) => left == right ? 0 : (left ? -1 : 1);

        /// <summary>Gunslinger pose across the wire: bit0 crouched, bit1 leaning left, bit2 leaning right.</summary>
        public static byte PackPose(bool crouched, int lean) =>
            (byte)((crouched ? 1 : 0) | (lean < 0 ? 2 : 0) | (lean > 0 ? 4 : 0));

        public static bool PoseCrouched(byte pose) => (pose & 1) != 0;
        /// <summary>
        /// If both lean bits are set, left wins. PackPose never sets both. Example: crouched and
        /// leaning right packs as 5.
        /// </summary>
        public static int PoseLean(byte pose) => (pose & 2) != 0 ? -1 : (pose & 4) != 0 ? 1 : 0;

        /// <summary>Server tick to rewind a shooter to, or the server tick itself for no rewind. Only a tick the shooter told us about may be used, and never for more than 400 ms, so a forged tick cannot pull any body further into the past.</summary>
        public static uint RewindTick(uint serverTick, uint shooterSawTick, int interpolationTicks)
        {
            // 0 means the shooter reported no tick. A tick ahead of the server is refused.
            if (shooterSawTick == 0 || shooterSawTick > serverTick) return serverTick;
            // The interpolation delay is subtracted, and a negative delay counts as 0.
            long tick = shooterSawTick - Math.Max(0, interpolationTicks);
            long lowest = serverTick - MaxRewindTicks;
            // Example: with server tick 100 and a seen tick of 80, the result is pulled up to 88.
            if (tick < lowest) tick = lowest;
            if (tick < 0) tick = 0;
            return (uint)tick;
        }
    }
}
