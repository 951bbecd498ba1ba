/*
 * Posse key actions; None is zero, so a zeroed value names no action.
 */
namespace DRAVOLIN.Core
{
    public enum PosseKeyAction : byte { None, Recruit, Disband }
}
