/*
 * Eight step kinds; Move is zero, the value of a zeroed field.
 */
namespace DRAVOLIN.Core
{
    public enum StepKind : byte
    {
        Move,
        Attack,
        AttackMove,
        Return,
        Work,
        Repair,
        Tower,
        Hold,
    }
}
