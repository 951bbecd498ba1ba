#nullable enable
using System;

namespace DRAVOLIN.Core;

/// <summary>
/// Pure audio decisions. The Godot field supplies level playback, looping and bus state.
/// </summary>
public static class SoundRules
{
    public const float StepRange = 45f;
    public const float StepMinSpeed = 0.8f;
    public const float StepQuiet = 0.16f;
    public const float StepLoud = 0.5f;
    /// <summary>
    /// Below StepMinSpeed a step is silent. Up to StepQuietSpeed it plays at StepQuiet, then rises
    /// linearly to StepLoud at StepLoudSpeed and stays there. Example: 4.5 m/s gives 0.16 + 0.34 ×
    /// 0.5 = 0.33.
    /// </summary>
    public const float StepQuietSpeed = 1.5f;
    public const float StepLoudSpeed = 7.5f;
    public const float SettlerStepMul = 0.5f;
    public const float OwnStepMul = 0.4f;
    const float Pi = (float)Math.PI;

    /// <summary>
    /// TryClassify tests stone, then soft, then wood, and the first list with a case-insensitive
    /// substring hit wins. So "StoneFloor" is Stone even though "Floor" is a wood word.
    /// </summary>
    static readonly string[] StoneWords = { "Rock", "Stone", "Cliff", "Boulder", "Brick", "Cobble", "Concrete", "Pebble" };
    static readonly string[] SoftWords = { "Sand", "Dirt", "Ground", "Grass", "Trail", "Road", "Mud", "Terrain" };
    static readonly string[] WoodWords =
    { "Wood", "Plank", "Porch", "Deck", "Floor", "Stair", "Step", "Board", "Bridge", "Platform",
      "SM_Bld_", "Tower", "Lookout", "Palisade", "Stockade", "Scaffold", "Ladder",
      "House", "Saloon", "Cantina", "Office", "Jail", "Shed", "Barn", "Storehouse", "Outpost", "Gate",
      "Crate", "Barrel", "Cart", "Wagon", "Coach", "Caravan", "Shipment", "Table", "Log" };

    /// <summary>True when this animation phase crossed a foot plant.</summary>
    public static bool FootPlanted(float phaseBefore, float phaseAfter) =>
        phaseAfter > phaseBefore &&
        Math.Floor((phaseBefore - Pi * 0.5f) / Pi) != Math.Floor((phaseAfter - Pi * 0.5f) / Pi);

    /// <summary>Squared-distance form of the step mixer's maximum range.</summary>
    public static bool InStepRange(float sqrDistance) =>
        sqrDistance <= StepRange * StepRange;

    /// <summary>Move speed in metres per second to a footstep bus volume.</summary>
    public static float StepVolume(float speed) =>
        speed < StepMinSpeed ? 0f : StepQuiet + (StepLoud - StepQuiet) * Clamp01((speed - StepQuietSpeed) / (StepLoudSpeed - StepQuietSpeed));

    /// <summary>Maps staged footstep clip names to Godot's existing surface enum.</summary>
    public static bool TryClassify(string? name, out FootSurface surface)
    {
        // The out value is always written, Soft even on failure, so only the returned bool says
        // whether the name was recognised.
        surface = FootSurface.Soft;
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        if (Has(name, StoneWords))
        {
            surface = FootSurface.Stone;
            return true;
        }
        if (Has(name, SoftWords))
        {
            surface = FootSurface.Soft;
            return true;
        }
        if (Has(name, WoodWords))
        {
            surface = FootSurface.Wood;
            return true;
        }
        return false;
    }

    private static bool Has(string name, string[] words)
    {
        foreach (var word in words)
        {
            if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Low-pass amount for bullets beyond the local battle.</summary>
    public static float DistantBlend(float distance) =>
        SmoothStep(Clamp01((distance - DistantNear) / (DistantFar - DistantNear)));

    /// <summary>Echo delay in seconds.</summary>
    public static float EchoDelay(float distance) =>
        EchoDelayNear + (EchoDelayFar - EchoDelayNear) * Clamp01(distance / EchoFarDistance);

    /// <summary>Echo level.</summary>
    public static float EchoVolume(float distance) =>
        EchoVolumeNear + (EchoVolumeFar - EchoVolumeNear) * Clamp01(distance / EchoFarDistance);

    /// <summary>The 343 m/s travel delay shared by bullet and shell echoes.</summary>
    public static float TravelDelay(float distance) => Math.Max(0f, distance) / SpeedOfSound;

    /// <summary>
    /// Closest distance from one world point to a start-to-end path, which may run on by
    /// <paramref name="extend"/> past its end.
    /// </summary>
    public static float PathDistance(float ax, float ay, float az, float bx, float by, float bz,
        float px, float py, float pz, float extend, out float along)
    {
        float dx = bx - ax;
        float dy = by - ay;
        float dz = bz - az;
        float length = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        along = 0f;
        // For a zero-length path the distance is measured to the start, and along stays 0.
        if (length < 0.0001f)
        {
            return Dist(ax, ay, az, px, py, pz);
        }
        dx /= length;
        dy /= length;
        dz /= length;
        float t = (px - ax) * dx + (py - ay) * dy + (pz - az) * dz;
        // The projection is clamped to the path, running on by extend; a negative extend counts as
        // 0. Example: length 10, extend 40 and a point projecting at 60 give along = 50.
        t = Math.Max(0f, Math.Min(length + Math.Max(0f, extend), t));
        along = t;
        return Dist(ax + dx * t, ay + dy * t, az + dz * t, px, py, pz);
    }

    /// <summary>Whiz predicate: inside 3 m of the path, outside 3 m of its start, and outside 2 m of its end unless it flies on.</summary>
    public static bool Whizzes(float distanceToPath, float listenerToStart, float listenerToEnd, bool fliesOn) =>
        distanceToPath <= WhizzRadius && listenerToStart >= WhizzShooterRadius &&
        (fliesOn || listenerToEnd >= WhizzHitRadius);

    /// <summary>Whiz volume curve (0.35..1.0).</summary>
    public static float WhizzVolume(float distanceToPath) =>
        0.35f + 0.65f * (1f - Clamp01(distanceToPath / WhizzRadius));

    static float Dist(float ax, float ay, float az, float bx, float by, float bz)
    {
        float dx = bx - ax;
        float dy = by - ay;
        float dz = bz - az;
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    static float SmoothStep(float t) => t * t * (3f - 2f * t);

    public const float ShotMinDistance = 5f;
    public const float ShotMaxDistance = 250f;
    public const float BoomMinDistance = 9f;
    public const float BoomMaxDistance = 420f;

    /// <summary>
    /// DistantBlend is 0 up to 28 m and 1 from 60 m, smoothstepped between; 44 m gives 0.5.
    /// </summary>
    public const float DistantNear = 28f;
    public const float DistantFar = 60f;
    public const float EchoDelayNear = 0.15f;
    public const float EchoDelayFar = 0.4f;
    public const float EchoVolumeNear = 0.12f;
    public const float EchoVolumeFar = 0.5f;
    /// <summary>
    /// Echo delay and volume both grow linearly out to this distance. At 90 m they are 0.275 s and
    /// 0.31.
    /// </summary>
    public const float EchoFarDistance = 180f;
    /// <summary>
    /// 343 m of travel gives a 1 s delay.
    /// </summary>
    public const float SpeedOfSound = 343f;

    /// <summary>
    /// WhizzVolume runs from 1.0 on the path down to 0.35 at this radius.
    /// </summary>
    public const float WhizzRadius = 3f;
    public const float WhizzShooterRadius = 3f;
    public const float WhizzFlyOn = 40f;
    public const float WhizzHitRadius = 2f;
}
