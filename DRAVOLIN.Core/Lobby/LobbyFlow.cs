using System;
using System.Text;

namespace DRAVOLIN.Core.Lobby
{
    /// <summary>
    /// The name a player shows in the lobby. Pure data, no engine types.
    /// </summary>
    public static class PlayerNames
    {
        public const int MaxLength = 20;
        public const string Fallback = "Player";

        /// <summary>
        /// Trimmed, with control characters left out and every run of white space folded to
        /// one space, at most <see cref="MaxLength"/> characters; <see cref="Fallback"/> when
        /// nothing is left.
        /// </summary>
        public static string Sanitize(string name)
        {
            // Null and empty names both become the fallback.
            if (string.IsNullOrEmpty(name)) return Fallback;
            var s = new StringBuilder(Math.Min(name.Length, MaxLength));
            bool lastSpace = false;
            // Only the ends are trimmed before the loop; inner runs are handled character by
            // character below.
            foreach (char c in name.Trim())
            {
                // Tabs and line breaks count as control characters, so they are dropped outright,
                // not folded to a space: "a\tb" becomes "ab".
                if (char.IsControl(c)) continue;
                bool space = char.IsWhiteSpace(c);
                // A dropped control character leaves lastSpace as it was, so spaces on either side
                // of it still fold into one.
                if (space && lastSpace) continue;
                s.Append(space ? ' ' : c);
                lastSpace = space;
                // The cut happens before the final trim, so a name cut just after a space ends up
                // shorter than MaxLength.
                if (s.Length >= MaxLength) break;
            }
            string result = s.ToString().Trim();
            // A name of only spaces and control characters also ends here as the fallback.
            return result.Length == 0 ? Fallback : result;
        }
    }

    /// <summary>
    /// Numbers each join attempt, so an answer to an attempt that was cancelled or
    /// replaced can be told apart and ignored.
    /// </summary>
    public sealed class AttemptGuard
    {
        int _current;

        /// <summary>
        /// Begin and Cancel both move this forward, so any number handed out earlier stops
        /// matching.
        /// </summary>
        public int Current => _current;

        /// <summary>Starts a new attempt and returns its number.</summary>
        public int Begin() => ++_current;

        /// <summary>Makes every attempt so far stale.</summary>
        public void Cancel() => _current++;

        /// <summary>
        /// An answer counts only if no Begin or Cancel happened after its attempt started.
        /// </summary>
        public bool IsCurrent(int attempt) => attempt == _current;
    }
}
