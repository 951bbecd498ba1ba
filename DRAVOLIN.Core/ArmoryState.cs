/*
 * Holds weapon stats and team weapon unlocks. WeaponStats keeps fixed numbers per kind, and
 * ArmoryRules checks era, the unlock mask and cost. ArmoryState holds a team's mask as one bit per
 * weapon kind, with the revolver bit always set. TryUnlock asks CanUnlock first, then spends from
 * the treasury, and sets the bit only after that spend succeeds.
 */
using System;

namespace DRAVOLIN.Core
{
    /// <summary>Fixed stats of a weapon kind.</summary>
    public readonly struct WeaponStats
    {
        public readonly int Damage;
        public readonly float Range;
        public readonly float Cooldown;
        public readonly int MagazineSize;
        public readonly float ReloadSeconds;

        public readonly int Pellets;
        public readonly float SpreadDegrees;

        public WeaponStats(int damage, float range, float cooldown, int magazineSize, float reloadSeconds,
            int pellets, float spreadDegrees)
        {
            Damage = damage;
            Range = range;
            Cooldown = cooldown;
            MagazineSize = magazineSize;
            ReloadSeconds = reloadSeconds;
            Pellets = pellets;
            SpreadDegrees = spreadDegrees;
        }

        /// <summary>
        /// Damage of one trigger pull across all pellets; the shotgun gives 14 × 6 = 84.
        /// </summary>
        public int VolleyDamage
        {
            get { return Damage * Pellets; }
        }

        /// <summary>Sustained damage per second (ignores reloads).</summary>
        public float DamagePerSecond
        {
            // Volley damage over cooldown, e.g. revolver 34 / 0.45 ≈ 75.6 and shotgun 84 / 0.9 ≈
            // 93.3; a zero cooldown gives 0 instead of dividing.
            get { return Cooldown > 0f ? VolleyDamage / Cooldown : 0f; }
        }

        public static bool IsMelee(WeaponKind kind)
        {
            return kind == WeaponKind.Knife;
        }

        /// <summary>
        /// Any kind not listed falls back to the revolver's stats.
        /// </summary>
        public static WeaponStats Of(WeaponKind kind)
        {
            switch (kind)
            {
                case WeaponKind.Rifle: return Rifle;
                case WeaponKind.Shotgun: return Shotgun;
                case WeaponKind.Knife: return Knife;
                default: return Revolver;
            }
        }

        public static readonly WeaponStats Revolver = new WeaponStats(34, 90f, 0.45f, 6, 2.2f, 1, 0f);
        public static readonly WeaponStats Rifle = new WeaponStats(70, 180f, 1.2f, 5, 3.0f, 1, 0f);

        /// <summary>Six pellets in a cone; damage is per pellet.</summary>
        public static readonly WeaponStats Shotgun = new WeaponStats(14, 25f, 0.9f, 2, 2.6f, 6, 3.5f);

        public static readonly WeaponStats Knife = new WeaponStats(55, 2.6f, 0.65f, 0, 0f, 1, 0f);
    }

    /// <summary>Testable half of the armoury (nothing here touches the engine).</summary>
    public static class ArmoryRules
    {
        public static byte Bit(WeaponKind kind)
        {
            // The bit sits at the position of the kind's enum value.
            return (byte)(1 << (byte)kind);
        }

        public static Cost UnlockCost(WeaponKind kind)
        {
            switch (kind)
            {
                case WeaponKind.Rifle: return new Cost(0, 40, 120, 0);
                case WeaponKind.Shotgun: return new Cost(0, 60, 100, 0);
                default: return new Cost(0, 0, 0, 0);
            }
        }

        /// <summary>Somebody who stays in the Camp never pays for weapons he cannot yet have.</summary>
        public static Era RequiredEra(WeaponKind kind)
        {
            switch (kind)
            {
                case WeaponKind.Rifle: return Era.Wood;
                case WeaponKind.Shotgun: return Era.Stone;
                default: return Era.Camp;
            }
        }

        public static bool IsUnlocked(byte mask, WeaponKind kind)
        {
            // The revolver counts as unlocked even with a zero mask.
            return kind == WeaponKind.Revolver || (mask & Bit(kind)) != 0;
        }

        public static bool CanUnlock(WeaponKind kind, Era era, byte unlockedMask, Treasury treasury)
        {
            // Only kinds after the revolver and up to the shotgun in enum order, and not yet
            // unlocked, can be bought.
            if (kind == WeaponKind.Revolver || kind > WeaponKind.Shotgun || IsUnlocked(unlockedMask, kind))
            {
                return false;
            }

            // Relies on Era's enum order: a rifle needs Wood or any later era.
            if (era < RequiredEra(kind))
            {
                return false;
            }

            // A null treasury refuses the unlock.
            return treasury != null && treasury.CanAfford(UnlockCost(kind));
        }
    }

    /// <summary>Which weapons a team has unlocked.</summary>
    public sealed class ArmoryState
    {
        /// <summary>Bit k is set when kind k is unlocked. Revolver always is.</summary>
        public byte Mask { get; private set; } = ArmoryRules.Bit(WeaponKind.Revolver);

        public bool IsUnlocked(WeaponKind kind)
        {
            return ArmoryRules.IsUnlocked(Mask, kind);
        }

        public bool TryUnlock(WeaponKind kind, Era era, Treasury treasury)
        {
            if (!ArmoryRules.CanUnlock(kind, era, Mask, treasury))
            {
                return false;
            }

            // CanUnlock has already checked affordability; if the spend still fails, the mask
            // stays unchanged.
            if (!treasury.TrySpend(ArmoryRules.UnlockCost(kind)))
            {
                return false;
            }

            Mask |= ArmoryRules.Bit(kind);
            return true;
        }

        public void SetMask(byte mask)
        {
            // The revolver bit is forced on so a loaded mask cannot lock the revolver away.
            Mask = (byte)(mask | ArmoryRules.Bit(WeaponKind.Revolver));
        }

        public void Reset()
        {
            Mask = ArmoryRules.Bit(WeaponKind.Revolver);
        }
    }
}
