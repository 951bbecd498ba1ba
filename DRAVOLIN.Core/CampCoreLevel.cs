/*
 * Levels start at one, so a zeroed value names no level.
 */
namespace DRAVOLIN.Core
{
    public enum CampCoreLevel : byte { Campfire = 1, Tent, House }
}
