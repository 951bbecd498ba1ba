/*
 * Plain struct for one squad member: ids, name, class, two flags, health pair and respawn time.
 */
namespace DRAVOLIN.Core
{
    public struct SquadMemberInfo
    {
        public int Id;
        public int Squad;
        public string Name;
        public GunslingerClass Class;
        public bool Alive;
        public bool Leader;
        public int Health;
        public int MaxHealth;
        public float RespawnIn;
    }
}
