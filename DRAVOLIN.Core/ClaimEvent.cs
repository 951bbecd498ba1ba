/*
 * Claim events; None is zero, so a zeroed field reports none.
 */
namespace DRAVOLIN.Core
{
    public enum ClaimEvent : byte { None, Staked, Jumped, Income }
}
