/*
 * Two peasant jobs, Woodcutter zero and Mason one, as byte values.
 */
namespace DRAVOLIN.Core
{
    public enum PeasantJob : byte { Woodcutter, Mason }
}
