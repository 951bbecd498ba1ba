/*
 * Join target kinds; Invalid is zero, so a zeroed value is Invalid.
 */
namespace DRAVOLIN.Core.Lobby
{
    public enum JoinTargetKind : byte { Invalid, Code, Address }
}
