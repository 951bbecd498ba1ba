using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// The string table behind every player-facing word (v1.20). An "en:" line carries the English source string, which is
    /// the key; the next line with a two-letter language code and a colon carries its translation. Blank lines and
    /// # comments are skipped; the two literal characters \n in a string stand for a line break. The codec lives here
    /// so the engine-free core is the one implementation a test or a dedicated server shares.
    /// </summary>
    public sealed class LocTable
    {
        readonly Dictionary<string, string> _map = new();

        public int Count => _map.Count;

        public static LocTable Parse(string text)
        {
            var t = new LocTable();
            if (string.IsNullOrEmpty(text)) return t;
            // This holds the pending key. An "en:" line with no translation before the next "en:"
            // line is dropped.
            string english = null;
            foreach (var raw in text.Split('\n'))
            {
                // Splitting on '\n' and trimming '\r' makes CRLF files parse the same as LF files.
                var line = raw.TrimEnd('\r');
                // Only a # in the first column marks a comment.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // This is checked before the translation branch, so an "en:" line always starts a
                // new key.
                if (line.StartsWith("en:"))
                {
                    english = Unescape(line.Substring(3).Trim());
                }
                else if (english != null && line.Length > 3 && line[2] == ':')
                {
                    // At least one character must follow "xx:", so an empty translation leaves the
                    // key out and Translate falls back to English. A line with no pending key is
                    // ignored.
                    t._map[english] = Unescape(line.Substring(3).Trim());
                    // Clearing the key means only the first translation line after an "en:" line
                    // counts.
                    english = null;
                }
            }
            return t;
        }

        /// <summary>
        /// \n is the only escape sequence.
        /// </summary>
        static string Unescape(string s) => s.Replace("\\n", "\n");

        /// <summary>English source in, current-language string out — the English source when the table has no line for it, "" for null.</summary>
        public string Translate(string english) =>
            english == null ? string.Empty : _map.TryGetValue(english, out var v) ? v : english;

        /// <summary>Language-aware string.Format: translate the template, then format with the same args. Falls back to the
        /// English template on a format mismatch (a translator dropped a placeholder) rather than printing the raw braces.</summary>
        public string Format(string englishFormat, params object[] args)
        {
            var template = Translate(englishFormat);
            // If the translated template fails to format, the English template is formatted with
            // the same args instead.
            try { return string.Format(template, args); }
            catch (System.FormatException) { return string.Format(englishFormat, args); }
        }
    }
}
