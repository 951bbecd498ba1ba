namespace DRAVOLIN.Core
{
    // When the marshal rides, and in which match mode (pure; offline-playable).
    //
    // The default mode is Skirmish: the full match's timetable scaled by SkirmishScale.
    public static class MatchModeRules
    {
        public const MatchMode Default = MatchMode.Skirmish;
        /// <summary>
        /// Must match the number of MatchMode values; Next wraps modulo it.
        /// </summary>
        public const int Count = 4;
        // Only Skirmish scales: the full-mode timetable is untouched.
        public const float SkirmishScale = 0.6f;
        public const int DuelPosse = 4;

        //   Full        5:00 marshals · 30:00 second era · 45:00 showdown · 1:00:00 end
        //   Skirmish    3:00 marshals · 18:00 second era · 27:00 showdown ·   36:00 end
        //   Duel        0:00 marshals · 30:00 second era · 45:00 showdown · 1:00:00 end
        //   Posse       2:00          · 10:00            · 20:00          ·   30:00 end
        public static MatchClock Clock(MatchMode m)
        {
            // The full timetable in match seconds; Skirmish and Duel derive from these.
            float marshals = 300f;   // 5:00
            float altAfter = 1800f;  // 30:00 second era
            float camp = 2700f;      // 45:00
            float limit = 3600f;     // 60:00
            switch (m)
            {
                case MatchMode.Skirmish:
                    // The full timetable times SkirmishScale.
                    return new MatchClock(
                        marshals * SkirmishScale, // 3:00
                        altAfter * SkirmishScale, // 18:00
                        camp * SkirmishScale,     // 27:00
                        limit * SkirmishScale);   // 36:00
                case MatchMode.Duel:
                    // Both marshals on the ground from second 0: there is no train to wait for.
                    return new MatchClock(0f, altAfter, camp, limit);
                case MatchMode.Posse:
                    // Its own, shorter 30-minute clock.
                    return new MatchClock(120f, 600f, 1200f, 1800f);
                default:
                    // Full and any unlisted value get the unscaled timetable.
                    return new MatchClock(marshals, altAfter, camp, limit);
            }
        }

        // Do the two players command (Full, Skirmish) or are they gunslingers (Posse)?
        public static bool PlayerMarshals(MatchMode m)
        {
            // PlayerMarshals and HasMarshal both exclude only Posse.
            return m != MatchMode.Posse;
        }

        // Is there an AI marshal around the train at all?
        public static bool HasMarshal(MatchMode m)
        {
            return m != MatchMode.Posse;
        }

        public static bool EveryoneMarshal(MatchMode m) // both players AND all the bots
        {
            return m == MatchMode.Duel;
        }

        public static bool FullKit(MatchMode m) // every class and every gun, from the start
        {
            return m == MatchMode.Posse;
        }

        public static MatchMode Next(MatchMode m)
        {
            // Cycles by underlying value, 0 after the last: (3 + 1) % 4 = 0.
            return (MatchMode)(((byte)m + 1) % MatchModeRules.Count);
        }

        public static string Name(MatchMode m)
        {
            switch (m)
            {
                case MatchMode.Skirmish: return "Skirmish";
                case MatchMode.Duel: return "Commander duel";
                case MatchMode.Posse: return "Posse";
                // Full and any unlisted value share this name, as in Clock and Description.
                default: return "Showdown";
            }
        }

        public static string Description(MatchMode m)
        {
            switch (m)
            {
                case MatchMode.Skirmish: return "The full game, shorter: about 25–35 minutes";
                case MatchMode.Duel: return "Players are the marshals from the first minute; the AI plays the gunslingers";
                case MatchMode.Posse: return "First person only: no marshals, every class and gun from the start, 30 minutes";
                default: return "The full match: marshals and gunslingers, 45–60 minutes";
            }
        }
    }

    // One match mode's clock: when the marshals arrive, when the second era starts, when the
    // showdown comes and when the match ends.
    public readonly struct MatchClock
    {
        public readonly float Arrival;       // marshals on the ground (300 = the 5:00 train)
        public readonly float AltAfter;      // the second era
        public readonly float ShowdownAt;    // the showdown
        public readonly float TimeLimit;     // the match's time limit

        public MatchClock(float arrival, float altAfter, float showdownAt, float timeLimit)
        {
            Arrival = arrival;
            AltAfter = altAfter;
            ShowdownAt = showdownAt;
            TimeLimit = timeLimit;
        }

        public bool Arrived(int matchSeconds)
        {
            // Inclusive: at exactly Arrival seconds the marshals count as arrived.
            return matchSeconds >= Arrival;
        }

        public int ArrivesIn(int matchSeconds)
        {
            // Never negative; at 120 s with arrival 300 it gives 180.
            return Arrived(matchSeconds) ? 0 : (int)Arrival - matchSeconds;
        }

        // The wording numbers, read off the clock every place that phrases a minute.
        public int AltFromMinutes // minutes wording must follow the clock
        {
            // Truncates: 1080 s gives 18, and 90 s would give 1, not 1.5.
            get { return (int)(AltAfter / 60f); }
        }

        public int ShowdownAtMinutes
        {
            get { return (int)(ShowdownAt / 60f); }
        }

        public int EndAtMinutes // 36 Skirmish / 60 Full
        {
            get { return (int)(TimeLimit / 60f); }
        }

        public int ArrivalMinutes
        {
            get { return (int)(Arrival / 60f); }
        }
    }
}
