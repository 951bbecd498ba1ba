/*
 * Doctrines; None is zero, so a zeroed field has no doctrine.
 */
namespace DRAVOLIN.Core
{
    public enum Doctrine : byte { None, Sheriff, Baron, Desperado }
}
