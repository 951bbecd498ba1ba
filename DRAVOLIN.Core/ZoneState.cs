/*
 * Three zone states; Inside is zero and a zeroed field's value.
 */
namespace DRAVOLIN.Core
{
    public enum ZoneState : byte { Inside, Warning, Outside }
}
