/*
 * Byte-backed enum of three bandana looks; the default zero is None.
 */
namespace DRAVOLIN.Core
{
    public enum BandanaLook : byte { None, Team, Dark }
}
