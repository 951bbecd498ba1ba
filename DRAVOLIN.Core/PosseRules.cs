/*
 * Turns one key's per-frame state into posse actions and places posse members around a leader.
 * PosseInput is ticked every frame: a short press and release recruits, and holding for
 * HoldSeconds disbands once. Cancel mutes the key until it is next released. PosseRules supplies
 * the formation slot offsets, free-slot search and behaviour mode from distance to the leader.
 */
using System;

namespace DRAVOLIN.Core
{
    public sealed class PosseInput
    {
        public const float HoldSeconds = 3f;
        public const float ShowFrom = 0.07f;

        private bool _down;
        private bool _consumed;
        private bool _ignore;
        private float _held;

        /// <summary>
        /// Drives a hold indicator. It is 0 when the key is up, when a disband has already fired
        /// for this press, or while input is muted. Otherwise it is the held time over 3 seconds,
        /// clamped to 1.
        /// </summary>
        public float Progress => _down && !_consumed && !_ignore ? Clamp01(_held / HoldSeconds) : 0f;

        /// <summary>
        /// The first frame of a press only arms the timer and ignores dt. Release yields Recruit
        /// unless this press already disbanded. If canDisband stays false, even a long hold ends in
        /// Recruit on release.
        /// </summary>
        public PosseKeyAction Tick(bool keyDown, float dt, bool canDisband)
        {
            if (_ignore)
            {
                if (!keyDown) _ignore = false;
                return PosseKeyAction.None;
            }
            if (keyDown)
            {
                if (!_down) { _down = true; _consumed = false; _held = 0f; return PosseKeyAction.None; }
                if (dt > 0) _held += dt;
                if (!_consumed && canDisband && _held >= HoldSeconds)
                {
                    _consumed = true;
                    return PosseKeyAction.Disband;
                }
                return PosseKeyAction.None;
            }
            if (!_down) return PosseKeyAction.None;
            _down = false;
            return _consumed ? PosseKeyAction.None : PosseKeyAction.Recruit;
        }

        /// <summary>
        /// Setting _ignore keeps a key that is still held from being read as a fresh press. The
        /// flag clears on the first frame the key is up, and no action is returned on that frame.
        /// </summary>
        public void Cancel()
        {
            _down = false; _consumed = false; _held = 0f; _ignore = true;
        }

        private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
    }

    public static class PosseRules
    {
        public const int Slots = 4;
        public const float CatchUpDistance = 25f;
        public const float FightLeash = 14f;
        public const float CatchUpSpeed = 1.35f;
        public const float TargetSeconds = 8f;
        public const float TargetRadius = 7f;
        public const float Side = 1.8f;
        public const float FirstRow = 2.5f;
        public const float RowGap = 2.3f;

        public static bool IsValidSlot(int slot) => slot >= 0 && slot < Slots;

        /// <summary>
        /// Even slots go left (x -1.8) and odd slots go right, two per row behind the leader. Slot
        /// 3 gives x 1.8 and z -(2.5+2.3) = -4.8.
        /// </summary>
        public static void Offset(int slot, out float x, out float z)
        {
            if (!IsValidSlot(slot)) throw new ArgumentOutOfRangeException(nameof(slot));
            x = (slot % 2 == 0 ? -Side : Side);
            z = -(FirstRow + RowGap * (slot / 2));
        }

        /// <summary>
        /// taken is a bitmask of used slots, and the lowest clear bit is returned. For example,
        /// 0b0101 gives 1, and a full mask gives -1.
        /// </summary>
        public static int FreeSlot(int taken)
        {
            for (int s = 0; s < Slots; s++)
                if ((taken & (1 << s)) == 0) return s;
            return -1;
        }

        /// <summary>
        /// The comparisons are strict. At exactly 25 units the mode is Follow, and at exactly 14 it
        /// is Fight.
        /// </summary>
        public static PosseMode Mode(float distanceToLeader)
        {
            if (distanceToLeader > CatchUpDistance) return PosseMode.CatchUp;
            if (distanceToLeader > FightLeash) return PosseMode.Follow;
            return PosseMode.Fight;
        }
    }
}
