namespace DRAVOLIN.Core;

/// <summary>
/// What a right click means where the pointer is — the world cursor's word, decided the same way the
/// order lands, so the cursor, the footer hint and the right button's order always agree. Pure (no Unity).
/// </summary>
public static class CursorRules
{
    /// <summary>
    /// Cursor words that no longer carry a right-click order (chopping, mining, repairing):
    /// the cursor never promises an order the click would not carry.
    /// </summary>
    public static bool IsRetired(CursorAction a)
        => a is CursorAction.ChopWood or CursorAction.MineSilver or CursorAction.Repair;

    /// <summary>
    /// The cursor's word for a right click here: nothing while placing a build; attack while an attack move is
    /// armed; nothing without gunmen of his own; garrison over a garrisonable piece of his; attack over a hostile;
    /// garrison over his own town hold; move everywhere else.
    /// </summary>
    public static CursorAction Decide(in Context c)
    {
        // The checks run in priority order. Moving one changes which word wins when several flags
        // are set at once, so the order must stay the same as where the order is dispatched.
        if (c.Placing)
        {
            return CursorAction.None;
        }

        // An armed attack move makes the next ground click an attack.
        if (c.AttackMoveArmed)
        {
            return CursorAction.Attack;
        }

        // An armed attack move is tested above this, so it shows Attack even without gunmen of his
        // own.
        if (!c.HasGunmen)
        {
            return CursorAction.None;
        }

        // Tested before the hostile check, so a target that sets both flags reads Garrison.
        if (c.OverOwnGarrisonable)
        {
            return CursorAction.Garrison;
        }

        if (c.OverHostile)
        {
            return CursorAction.Attack;
        }

        // After the hostile check, so a hostile over his town hold reads Attack.
        if (c.OverTownHold)
        {
            return CursorAction.Garrison;
        }

        return CursorAction.Move;
    }

    /// <summary>
    /// The footer key hint for a cursor word; null when the word has none.
    /// </summary>
    public static string HintOf(CursorAction a) => a switch
    {
        CursorAction.Attack => "RMB: attack",
        CursorAction.Garrison => "RMB: take position inside",
        CursorAction.Move => "RMB: move here",
        _ => null,
    };

    /// <summary>All of <see cref="Decide"/>'s inputs, gathered where the scene is answered.</summary>
    public struct Context
    {
        /// <summary>He is placing a build.</summary>
        public bool Placing;
        /// <summary>He has armed an attack move and the next ground click is one.</summary>
        public bool AttackMoveArmed;
        /// <summary>He has at least one gunman of his own.</summary>
        public bool HasGunmen;
        /// <summary>A hostile target is under the pointer.</summary>
        public bool OverHostile;
        /// <summary>A garrisonable piece of his is under the pointer.</summary>
        public bool OverOwnGarrisonable;
        /// <summary>
        /// He is over his own town hold that his gunmen can take position in.
        /// </summary>
        public bool OverTownHold;
    }
}
