/*
 * Five trainer slots; Core is zero and the default value.
 */
namespace DRAVOLIN.Core
{
    public enum TrainerSlot : byte
    {
        Core,
        Saloon,
        Cantina,
        Sheriff,
        Doctor,
    }
}
