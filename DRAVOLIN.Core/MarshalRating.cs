using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Marshal rating (pure; offline-playable): the ask, the thanks line, the standing and a
    /// score per marshal.
    /// </summary>
    public static class MarshalRating
    {
        public const string MsgAsk = "Rate your marshal {0}: F7 thumb up, F8 thumb down";
        public const string MsgThanks = "Thanks – your rating was counted";
        public const string MsgStanding = "Marshal rating: {0} up / {1} down";

        // Ups minus downs, damped while there are few votes.
        public static float Score(int ups, int downs)
        {
            // The +4 damps small samples: 3 up, 0 down scores 3/√7 ≈ 1.13, while 30 up, 27 down
            // scores 3/√61 ≈ 0.38.
            return (ups - downs) / (float)Math.Sqrt(ups + downs + 4);
        }

        // Picks one of the scores within 0.05 of the best, by a roll in 0..1; -1 when there are none.
        public static int Pick(IReadOnlyList<float> scores, float roll01)
        {
            if (scores == null || scores.Count == 0)
            {
                return -1;
            }
            float best = float.MinValue;
            foreach (float s in scores)
            {
                if (s > best)
                {
                    best = s;
                }
            }
            var top = new List<int>();
            for (int i = 0; i < scores.Count; i++)
            {
                // Every score within 0.05 of the best is a candidate, so near-ties share the
                // picks.
                if (scores[i] >= best - 0.05f)
                {
                    top.Add(i);
                }
            }
            // The roll is clamped to a valid index; a roll of exactly 1 picks the last candidate.
            int at = (int)(roll01 * top.Count);
            if (at >= top.Count)
            {
                at = top.Count - 1;
            }
            if (at < 0)
            {
                at = 0;
            }
            // Returns an index into scores, not the score itself.
            return top[at];
        }
    }
}
