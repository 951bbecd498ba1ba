namespace DRAVOLIN.Core
{
    /// <summary>
    /// The vote of no confidence against the marshal (pure; offline-playable).
    /// </summary>
    public static class NoConfidenceRules
    {
        public enum Block : byte
        {
            Ok,
            AiMarshal,   // "The AI commands – there is nobody to vote out"
            TooEarly,    // "Not before minute {0}"
            Cooldown,    // "{0} s left"
            TooFew,      // "At least two gunslingers"
            VoteRunning,
        }

        public const float Share = 0.6f;           // this many yes votes, or no
        public const float VoteSeconds = 30f;      // the vote runs 30 s
        public const float EarliestSeconds = 240f; // minute 4: the opening stays his minute to lose
        public const float CooldownSeconds = 240f; // after a FAILED vote - a removed marshal is gone
        public const int MinVoters = 2;            // a one-man team has nobody to carry it

        public const string HintCall = "Vote of no confidence in the marshal";
        public const string MsgStarted = "{0} calls a vote of no confidence in the marshal – F7 yes, F8 no ({1} s, {2} yes needed)";
        public const string MsgAgainstYou = "Your gunslingers vote on removing you ({0} s)";
        public const string MsgState = "No confidence: {0} / {1} yes";
        public const string MsgFailed = "The marshal stays in command";
        public const string MsgPassed = "The marshal was voted out – the AI takes command";
        public const string MsgYouOut = "You were voted out – you fight on as a gunslinger";

        // The threshold, rounded up and never below one (0.6 × 4 = 2.4 → 3; 6 voters → 4).
        public static int NeededFor(int voters, float share)
        {
            // No voters need no votes, so 0 is the one result below 1.
            if (voters <= 0)
            {
                return 0;
            }
            // The small epsilon stops a product that lands a hair above a whole number in float
            // arithmetic from rounding up to one vote too many.
            int need = (int)System.Math.Ceiling(voters * share - 1e-6);
            // Clamped to between 1 and the number of voters.
            return need < 1 ? 1 : need > voters ? voters : need;
        }

        // Is there anything to vote ABOUT. lastFailedAt is the match time of the last FAILED
        // vote, or a negative number for "never".
        public static Block CanCall(
            bool playerMarshal,
            float matchSeconds,
            float lastFailedAt,
            int voters,
            bool voteRunning)
        {
            // The checks run in this order, so the first reason that fails is the only one
            // reported.
            if (!playerMarshal)
            {
                return Block.AiMarshal;
            }
            if (voteRunning)
            {
                return Block.VoteRunning;
            }
            if (matchSeconds < EarliestSeconds)
            {
                return Block.TooEarly;
            }
            // A negative lastFailedAt skips the cooldown. Failed at 300 s, now 500 s: 200 < 240,
            // so 40 s remain.
            if (lastFailedAt >= 0f && matchSeconds - lastFailedAt < CooldownSeconds)
            {
                return Block.Cooldown;
            }
            // Voter count is checked last, so a small team sees the time rules first.
            return voters < MinVoters ? Block.TooFew : Block.Ok;
        }

        /// <summary>
        /// Texts with {0} are filled by the caller; Ok maps to "".
        /// </summary>
        public static string MessageKey(Block b)
        {
            switch (b)
            {
                case Block.AiMarshal:
                    return "The AI commands – there is nobody to vote out";
                case Block.TooEarly:
                    return "A vote of no confidence is possible from minute {0}";
                case Block.Cooldown:
                    return "Another vote of no confidence in {0} s";
                case Block.TooFew:
                    return "A vote of no confidence needs at least two gunslingers";
                case Block.VoteRunning:
                    return "A vote is already running";
                default:
                    return "";
            }
        }
    }
}
