/*
 * Byte-sized unit kinds; Soldier is 0 and the default, Prop is 10.
 */
namespace DRAVOLIN
{
    public enum UnitKind : byte { Soldier, King, Peasant, Bandit, Building, Guard, Gate, Healer, Wagon, Campfire, Prop }
}
