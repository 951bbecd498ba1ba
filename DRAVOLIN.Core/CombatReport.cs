namespace DRAVOLIN.Core;

/// <summary>
/// The data and decision rules behind the combat signals a player gets: the directional damage indicator,
/// the kill assists, the spectate delay, the hurt flash / low-health edge, and the cause a killfeed line names.
///
/// Everything here is pure (no <c>UnityEngine</c>) so it can be tested without a scene; degrees and the
/// standard <c>System.Math</c> are used throughout.
/// </summary>
public static class CombatReport
{
    /// <summary>How long a direction indicator stays on screen, in seconds.</summary>
    public const float IndicatorSeconds = 1.5f;

    /// <summary>How long an indicator holds at full strength before it starts fading.</summary>
    public const float IndicatorHold = 0.35f;

    /// <summary>How long an assist's credit lasts after the shot lands, in seconds.</summary>
    public const float AssistWindowSeconds = 10f;

    /// <summary>
    /// How long a dead gunman must stay down before spectating answers, in seconds.
    /// </summary>
    public const float SpectateDelay = 1.5f;

    /// <summary>The hurt edge is never weaker than this for a round that lands.</summary>
    public const float HurtFlashMin = 0.35f;

    /// <summary>A round of this share of your health is a full-strength flash.</summary>
    public const float HurtFlashFullShare = 0.4f;

    /// <summary>How fast the hurt edge fades, in strength per second.</summary>
    public const float HurtFadePerSecond = 1.6f;

    /// <summary>The low-health edge is on below this share of health.</summary>
    public const float LowHealthShare = 0.3f;

    /// <summary>
    /// How strong the hurt edge is for a round of <paramref name="damage"/>, on a gunman of
    /// <paramref name="maxHealth"/>.
    /// A round that costs <see cref="HurtFlashFullShare"/> of health or more is a full-strength flash; a small one
    /// still starts at <see cref="HurtFlashMin"/>; no damage (or no health to hurt) is no flash at all.
    /// </summary>
    public static float HurtFlash(int damage, int maxHealth)
    {
        // No damage or no health gives no flash. This also keeps the division below off a zero
        // max.
        if (damage <= 0 || maxHealth <= 0)
        {
            return 0f;
        }

        // Example with maxHealth 100: a full flash takes 40 damage. Damage 10 gives amount 0.25,
        // which is 0.35 + 0.65 × 0.25 ≈ 0.51. Damage 40 or more gives 1.
        float amount = System.Math.Min(1f, damage / (HurtFlashFullShare * maxHealth));
        return HurtFlashMin + (1f - HurtFlashMin) * amount;
    }

    /// <summary>
    /// How strong the low-health edge is for a gunman at <paramref name="healthShare"/> of his health and a
    /// pulse position <paramref name="pulse01"/> in 0..1. Off at or above <see cref="LowHealthShare"/> and at zero.
    /// Below it, the edge is a base plus a share that grows as he nears zero plus the pulse.
    /// </summary>
    public static float LowHealthGlow(float healthShare, float pulse01)
    {
        // A share of exactly 0 counts as dead and gets no glow. Exactly 0.3 is already off.
        if (healthShare >= LowHealthShare || healthShare <= 0f)
        {
            return 0f;
        }

        // near runs from 0 at the threshold to 1 at zero health. Example: share 0.15 gives near
        // 0.5. With pulse 1 that is 0.1 + 0.06 + 0.08 = 0.24. The result stays below 0.3.
        float near = 1f - healthShare / LowHealthShare;
        // Clamped so a pulse outside 0..1 cannot push the edge past its range.
        float pulse = System.Math.Max(0f, System.Math.Min(1f, pulse01));
        return 0.1f + 0.12f * near + 0.08f * pulse;
    }

    /// <summary>
    /// The cause a killfeed row reads for a kill made with this <see cref="WeaponKind"/>.
    /// </summary>
    public static DeathCause FromWeapon(WeaponKind k) => k switch
    {
        WeaponKind.Knife => DeathCause.Knife,
        WeaponKind.Shotgun => DeathCause.Shotgun,
        WeaponKind.Rifle => DeathCause.Rifle,
        _ => DeathCause.Revolver,
    };

    /// <summary>
    /// The cause a round that killed carries. A blast is dynamite; a round with a known shooter is his weapon;
    /// a round without one is barbed wire if its owner's team is known, and the wilderness otherwise.
    /// </summary>
    public static DeathCause Classify(bool attackerKnown, bool explosive, bool attackerTeamKnown, WeaponKind weapon)
    {
        // Explosive is tested first, so a blast from a known shooter still reads Dynamite and not
        // his weapon.
        if (explosive)
        {
            return DeathCause.Dynamite;
        }

        if (attackerKnown)
        {
            return FromWeapon(weapon);
        }

        return attackerTeamKnown ? DeathCause.BarbedWire : DeathCause.Wilderness;
    }

    /// <summary>The killfeed word for a cause.</summary>
    public static string CauseName(DeathCause c) => c switch
    {
        DeathCause.Revolver => "Revolver",
        DeathCause.Rifle => "Rifle",
        DeathCause.Shotgun => "Shotgun",
        DeathCause.Dynamite => "Dynamite",
        DeathCause.BarbedWire => "Barbed wire",
        DeathCause.Wilderness => "The wilderness",
        DeathCause.Knife => "Knife",
        _ => "",
    };

    /// <summary>
    /// <paramref name="a"/> wrapped into -180..180 degrees.
    /// </summary>
    public static float WrapDegrees(float a)
    {
        // C# % keeps the sign of the dividend, so a is in (-360, 360) here. Example: 540 becomes
        // 180 and stays. -190 becomes 170.
        a %= 360f;
        if (a > 180f)
        {
            a -= 360f;
        }

        // Uses <=, so -180 becomes 180. The result is in (-180, 180].
        if (a <= -180f)
        {
            a += 360f;
        }

        return a;
    }

    /// <summary>
    /// The yaw, in degrees -180..180, of (<paramref name="dx"/>, <paramref name="dz"/>) — a world X/Z offset —
    /// relative to the way the player is looking (<paramref name="viewYawDeg"/>).
    /// 0 is ahead, ±180 straight behind. A zero offset is 0, not NaN.
    /// </summary>
    public static float RelativeYaw(float viewYawDeg, float dx, float dz)
    {
        // An offset shorter than 0.001 has no usable direction, so it reads as straight ahead.
        if (dx * dx + dz * dz < 1e-6f)
        {
            return 0f;
        }

        // Atan2 takes (dx, dz), so the bearing is 0 toward +Z and 90 toward +X. Example: (1, 0) is
        // 90.
        float bearing = (float)(System.Math.Atan2(dx, dz) * (180.0 / System.Math.PI));
        return WrapDegrees(bearing - viewYawDeg);
    }

    /// <summary>
    /// How opaque a direction indicator is <paramref name="age"/> seconds after it was drawn (0..1).
    /// Held at full for the first 35 % of <paramref name="life"/>, then a quadratic fade out to zero;
    /// at or past <paramref name="life"/> it is zero.
    /// </summary>
    public static float Fade(float age, float life = IndicatorSeconds)
    {
        // The life check also guards the division below.
        if (life <= 0f || age >= life)
        {
            return 0f;
        }

        if (age <= life * 0.35f)
        {
            return 1f;
        }

        // Example with life 1.5: full opacity until 0.525 s. At age 1.0125, t = 0.5, giving
        // opacity 0.75.
        float t = (age - life * 0.35f) / (life * 0.65f);
        return 1f - t * t;
    }

    /// <summary>
    /// A distance rounded to whole metres for a hit marker, never less than 1.
    /// </summary>
    public static int Meters(float distance)
    {
        // Math.Round rounds halves to even by default, so 2.5 reads 2 and 3.5 reads 4. The floor
        // of 1 keeps a point-blank hit from reading 0 m.
        return System.Math.Max(1, (int)System.Math.Round(distance));
    }

    /// <summary>
    /// <paramref name="current"/> stepped by <paramref name="dir"/> (+1 forward, -1 back) around a cycle of
    /// <paramref name="count"/> candidates, wrapping at both ends.
    /// A <paramref name="current"/> that is not among the candidates starts over: forward takes the first,
    /// back takes the last. With no candidates the result is <c>-1</c>.
    /// </summary>
    public static int Cycle(int current, int count, int dir)
    {
        if (count <= 0)
        {
            return -1;
        }

        // An index outside 0..count-1 (including -1 for none) restarts at one end instead of being
        // stepped.
        if (current < 0 || current >= count)
        {
            return dir >= 0 ? 0 : count - 1;
        }

        // C# % can be negative, so it is shifted back into range. Example: current 0, dir -1,
        // count 5 gives -1, which becomes 4.
        int next = (current + dir) % count;
        return next >= 0 ? next : next + count;
    }
}
