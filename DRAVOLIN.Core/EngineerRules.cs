namespace DRAVOLIN.Core;

/// <summary>
/// Repair rules: the repair rate, the safe window since the last hit, the reach, and the prompt strings.
/// Net- and Unity-free.
/// </summary>
public static class EngineerRules
{
    /// <summary>How fast a piece is repaired, in health a second.</summary>
    public const float HpPerSecond = 25f;

    /// <summary>How long since the piece was last hit before it can be repaired, in seconds.</summary>
    public const float SafeSeconds = 2f;

    /// <summary>
    /// How close the repairer has to be.
    /// </summary>
    public const float Reach = 2.5f;

    /// <summary>
    /// The repair prompt: {0} the key, {1} the piece.
    /// </summary>
    public const string HintRepair = "Hold {0}: repair {1}";

    /// <summary>
    /// The readout while repairing: {0} the piece, {1} its health, {2} its maximum.
    /// </summary>
    public const string MsgRepairing = "Repairing {0}: {1} / {2}";

    /// <summary>
    /// Whether a piece may be repaired right now: it was not hit for the last <see cref="SafeSeconds"/>.
    /// </summary>
    public static bool CanWork(float secondsSinceHit)
    {
        // Inclusive: exactly 2 seconds after the last hit, repair may start. A negative value
        // never passes.
        return secondsSinceHit >= SafeSeconds;
    }
}
