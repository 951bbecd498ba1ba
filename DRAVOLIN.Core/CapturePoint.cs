using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Pure capture logic for a single capture point. No Unity API here,
    /// so it is testable outside Play mode. Progress runs from -1 (Blue owns) to +1 (Red owns).
    /// </summary>
    public sealed class CapturePoint
    {
        public const float Radius = 13f;
        // units in it shift the gauge by (red - blue) × this rate per second, capped at 3 on the
        // winning side.
        public const float RatePerUnit = 0.05f;
        public const int MaxAdvantage = 3;
        // README's "small regular income": one 8 Silver / 4 dollar tick per held point every 6 s.
        public const float IncomeSeconds = 6f;
        public const int SilverPerTick = 8;
        public const int DollarsPerTick = 4;

        /// <summary>
        /// Seconds held since the last payout. It is zeroed whenever nobody owns the point.
        /// </summary>
        private float _incomeTimer;

        public float Progress { get; private set; }
        public Team Owner { get; private set; }
        public bool Contested { get; private set; }

        /// <summary>Advance capture by dt seconds with the given unit counts. Returns the team that should be paid this frame (Team.None if nobody).</summary>
        public Team Tick(int redCount, int blueCount, float dt)
        {
            // Both present: live contest, movement is frozen
            Contested = redCount > 0 && blueCount > 0;

            // Example: 5 red against 0 blue caps at 3, giving 0.15 per second, so neutral to Red
            // owning takes about 6.7 s.
            int advantage = Math.Max(-MaxAdvantage, Math.Min(MaxAdvantage, redCount - blueCount));
            // A contested or empty point keeps its gauge where it is. It never drifts back toward
            // neutral.
            if (!Contested && advantage != 0)
                Progress = Math.Max(-1f, Math.Min(1f, Progress + advantage * RatePerUnit * dt));

            // Ownership flips when progress reaches either end
            if (Progress >= 1f) Owner = Team.Red;
            else if (Progress <= -1f) Owner = Team.Blue;
            else if ((Owner == Team.Red && Progress <= 0f) || (Owner == Team.Blue && Progress >= 0f))
                Owner = Team.None;

            // Ownership is kept until the gauge crosses the centre, so a point worn down to just
            // above zero still pays. Losing it restarts the 6 s count.
            if (Owner == Team.None) { _incomeTimer = 0f; return Team.None; }

            _incomeTimer += dt;
            if (_incomeTimer < IncomeSeconds) return Team.None; // no income in the first instant of holding
            _incomeTimer -= IncomeSeconds; // carry the remainder so the cadence stays exact
            return Owner;
        }

        /// <summary>Neutral, nobody owns it. The match starts (and restarts) like this.</summary>
        public void Reset()
        {
            Progress = 0f;
            Owner = Team.None;
            Contested = false;
            _incomeTimer = 0f;
        }

        /// <summary>Seat the point from a received snapshot (points.md: the gauge moves by itself
        /// between them, this only corrects). Does not touch the income cadence: it counts local
        /// dt only, so there is nothing to catch up when the projection goes away.</summary>
        public void Set(float progress, Team owner)
        {
            // The clamp keeps a snapshot from pushing the gauge past either end. The owner is
            // taken as sent, not rederived from progress.
            Progress = Math.Max(-1f, Math.Min(1f, progress));
            Owner = owner;
        }
    }

    /// <summary>
    /// The verdict a capture point's top line names for one team: the bar is signed (Red +1 …
    /// Blue -1), so seen from Blue it is the mirror.
    /// </summary>
    public static class CaptureView
    {
        public const string MsgContested = "contested!";
        public const string MsgTaking = "taking it: {0} %";
        public const string MsgPushingOut = "pushing them out: {0} %";

        /// <summary>State and open percentage for the team at the set; percent is filled for Taking and PushingOut.</summary>
        public static CaptureState State(Team me, Team owner, bool contested, float progress, out int percent)
        {
            // Mirrored for Blue so that positive always means toward me.
            float signed = me == Team.Blue ? -progress : progress;
            signed = Math.Max(-1f, Math.Min(1f, signed));
            // While contested, percent is how far the gauge leans my way, or 0 if it leans theirs.
            if (contested) { percent = (int)Math.Round(Math.Max(0f, signed) * 100f); return CaptureState.Contested; }
            // The None check keeps a viewer on Team.None from reading an unowned point as Ours.
            if (owner == me && owner != Team.None) { percent = 100; return CaptureState.Ours; }
            // The gauge is on the enemy side, so percent counts up from their end. Example: signed
            // -0.25 reads 75 %.
            if (signed < 0f) { percent = (int)Math.Round((1f + signed) * 100f); return CaptureState.PushingOut; }
            { percent = (int)Math.Round(signed * 100f); return CaptureState.Taking; }
        }
    }
}
