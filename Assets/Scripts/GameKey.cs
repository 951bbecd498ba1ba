/*
 * Rebindable inputs with implicit values from Forward at 0; inserting a member renumbers every
 * later one.
 */
namespace DRAVOLIN
{
    /// <summary>Every key the player can rebind.</summary>
    public enum GameKey
    {
        Forward, Back, Left, Right, Jump, Sprint, Reload, Spot, Medkit, Dynamite,
        Climb, Posse, PosseFire, Map, Scoreboard, Request, Lasso, Campfire, LastStand,
        Crouch, LeanLeft, LeanRight, ClassSwitch
    }
}
