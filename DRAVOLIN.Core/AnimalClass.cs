/*
 * Byte-backed enum of four animal classes; zero, the default, is Wild.
 */
namespace DRAVOLIN.Core
{
    public enum AnimalClass : byte { Wild, Domestic, Bear, Vermin }
}
