/*
 * Plain mutable struct for one scoreboard row: name, team, five counters, three flags and a squad
 * number.
 */
namespace DRAVOLIN.Core
{
    public struct ScoreLine
    {
        public string Name;
        public Team Team;
        public int Kills;
        public int Deaths;
        public int Assists;
        public int Captures;
        public int Orders;
        public bool IsMarshal;
        public bool IsLocal;
        public bool Alive;
        public int Squad;
    }
}
