/*
 * Four request kinds; Ammo is zero and a zeroed field's value.
 */
namespace DRAVOLIN.Core
{
    public enum RequestKind : byte { Ammo, Medic, Backup, Fire }
}
