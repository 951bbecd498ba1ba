using System;

namespace DRAVOLIN.Core;

/// <summary>
/// What reviving somebody means, the doc-near respawn wait, and when the hold counts as finished:
/// a downed gunman lies in his spot, a teammate holds the key beside him, the hold bar fills, and he comes back
/// on half his health.
/// </summary>
public static class ReviveRules
{
    /// <summary>How close the reviver has to be.</summary>
    public const float Radius = 2.5f;

    /// <summary>
    /// How long the revive key has to be held, in seconds.
    /// </summary>
    public const float Seconds = 2.5f;

    /// <summary>The share of health a revived gunman comes back on.</summary>
    public const float HealthShare = 0.5f;

    /// <summary>How close a doc has to be for a doc-near respawn.</summary>
    public const float DocNearRadius = 20f;

    /// <summary>
    /// The least a doc-near respawn waits, in seconds.
    /// </summary>
    public const float Window = 8f;

    /// <summary>The revive prompt: {0} the key, {1} the downed gunman.</summary>
    public const string HintRevive = "Hold {0}: bring {1} back";

    /// <summary>
    /// The bar while a revive is under way: {0} the downed gunman, {1} the percentage.
    /// </summary>
    public const string MsgReviving = "Patching up {0}… {1} %";

    /// <summary>The feed line for a revive.</summary>
    public const string MsgRevived = "{0} is back on his feet";

    /// <summary>The revived one's own toast; {0} the reviver.</summary>
    public const string MsgYouRevived = "{0} brought you back";

    /// <summary>
    /// Shown when a doc-near respawn is available.
    /// </summary>
    public const string MsgDocNear = "A doc is near – he can bring you back here";

    /// <summary>
    /// The respawn wait: a doc-near respawn waits at least <see cref="Window"/> seconds; otherwise the base wait.
    /// </summary>
    public static float RespawnWait(float baseSeconds, bool docNear) =>
        docNear && baseSeconds < Window ? Window : baseSeconds;
}

/// <summary>
/// The hold itself, as a value: which downed gunman (by id) is being brought up and for how long, reset when
/// he is no longer there to hold over.
/// </summary>
public sealed class ReviveHold
{
    /// <summary>The downed gunman's id, -1 while nobody is holding over one.</summary>
    public int Target { get; private set; } = -1;

    /// <summary>Game seconds the hold has counted so far.</summary>
    public float Elapsed { get; private set; }

    /// <summary>0..1 for the hold bar.</summary>
    public float Progress01 => Target >= 0 ? Math.Min(1f, Elapsed / ReviveRules.Seconds) : 0f;

    /// <summary>
    /// Advance the hold by <paramref name="dt"/> against the target this frame (<paramref name="target"/> is
    /// the downed gunman's id, <c>valid</c> whether he is still there to be brought back, <c>-1</c> when nobody
    /// is in reach); returns true on the frame the hold completes, which also clears it.
    /// </summary>
    public bool Tick(int target, bool valid, float dt)
    {
        // No target, or one no longer valid, drops all progress: letting go or stepping away
        // starts the hold over.
        if (!valid || target < 0)
        {
            Reset();
            return false;
        }

        // Switching to a different downed gunman restarts from zero.
        if (target != Target)
        {
            Target = target;
            Elapsed = 0f;
        }

        // A zero or negative dt adds nothing, but completion is still checked.
        if (dt > 0f)
        {
            Elapsed += dt;
        }

        // Example: at dt 1/60 the hold needs about 150 frames. Float summing can move that by a
        // frame.
        if (Elapsed < ReviveRules.Seconds)
        {
            return false;
        }

        // Cleared before returning true, so the next frame starts from zero instead of completing
        // again.
        Reset();
        return true;
    }

    /// <summary>Give the hold up (nobody reachable, or it was completed).</summary>
    public void Reset()
    {
        Target = -1;
        Elapsed = 0f;
    }
}
