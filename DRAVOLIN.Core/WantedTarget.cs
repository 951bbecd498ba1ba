/*
 * Four wanted target kinds; Npc is zero and the default value.
 */
namespace DRAVOLIN.Core
{
    public enum WantedTarget : byte { Npc, Gunslinger, Building, Marshal }
}
