/*
 * Four match modes; Showdown is zero and a zeroed field's value.
 */
namespace DRAVOLIN.Core
{
    public enum MatchMode : byte { Showdown, Skirmish, Duel, Posse }
}
