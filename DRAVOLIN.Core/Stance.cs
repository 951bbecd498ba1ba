/*
 * Three stances; Hold is zero and so the default value.
 */
namespace DRAVOLIN.Core
{
    public enum Stance : byte { Hold, Cover, Pursue }
}
