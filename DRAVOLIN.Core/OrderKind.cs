/*
 * Five order kinds; Move is zero and the value of a zeroed field.
 */
namespace DRAVOLIN.Core
{
    public enum OrderKind : byte
    {
        Move,
        Attack,
        Gather,
        Return,
        AttackMove,
    }
}
