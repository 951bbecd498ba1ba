/*
 * Ids of six town districts, numbered zero (TownHall) to five (Sheriff).
 */
namespace DRAVOLIN.Core
{
    public enum DistrictId : byte
    {
        TownHall,
        Saloon,
        Bank,
        Store,
        Church,
        Sheriff,
    }
}
