using System;
using System.Text;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// The game's own one-file changelog: what each build means, in the player's words, as
    /// bullet lines under a version header. The source of truth is Docs/Changelog.txt; every
    /// zip build ships a copy of it and the F2 panel shows the installed copy. Building a zip
    /// without an entry for the version stamped into it is refused.
    /// </summary>
    public static class ChangelogRules
    {
        public const string ProjectPath = "Docs/Changelog.txt";
        /// <summary>What the file is called inside the game and inside the zip.</summary>
        public const string GameFileName = "Changelog.txt";
        /// <summary>The companion name inside a zip: version-stamped so files for different builds never clash.</summary>
        public static string ZipCompanionName(string version)
        {
            // The version is used as given, so "0.2.25" gives FrontAndFort_v0.2.25_changelog.txt.
            return "FrontAndFort_v" + version + "_changelog.txt";
        }

        /// <summary>True for a line that opens a version's section, and the version it names.</summary>
        static bool IsHeader(string line, out string version)
        {
            version = null;
            string trimmed = line.Trim();
            // A header needs "== v", a version and a closing "==", for example "== v0.2.25 (date)
            // ==".
            if (!trimmed.StartsWith("== v", StringComparison.Ordinal)
                || !trimmed.EndsWith("==", StringComparison.Ordinal)
                || trimmed.Length < 8) return false;
            string inner = trimmed.Substring(4);
            int n = 0;
            while (n < inner.Length && (char.IsDigit(inner[n]) || inner[n] == '.')) n++;
            if (n == 0) return false;
            version = inner.Substring(0, n).TrimEnd('.');
            return version.Length > 0;
        }

        /// <summary>
        /// The section that belongs to one version: from its header to the next header (or the
        /// end). Embedded prose (for example "v0.2.24 header" inside a v0.2.25 entry) is just
        /// text – only a structural "== vX" line opens a section.
        /// </summary>
        public static string Section(string text, string version)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(version)) return "";
            // CRLF is normalised so that files saved with Windows line ends split the same way.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            var b = new StringBuilder();
            bool inside = false;
            foreach (string line in lines)
            {
                string v;
                if (IsHeader(line, out v))
                {
                    // A second header after the matching one ends the section. Headers before the
                    // match just keep the scan going.
                    if (inside) break;
                    // This is an exact ordinal comparison, so "0.2.25" and "0.2.025" are different
                    // versions.
                    inside = v == version;
                    continue;
                }
                if (inside) b.Append(line).Append('\n');
            }
            // Trimming drops blank lines around the body, so a header with only blank lines under
            // it counts as no entry.
            return b.ToString().Trim();
        }

        /// <summary>True when the file has a section for the version – what the zip build checks.</summary>
        public static bool HasEntry(string text, string version) =>
            Section(text, version).Length > 0;

        /// <summary>
        /// The refusal a build stamped with this version would be given, or empty when the
        /// changelog speaks for it: a missing file, or no section with text for the version.
        /// </summary>
        public static string Refusal(string text, string version) =>
            text == null
                ? "Build refused: Docs/Changelog.txt is missing – write what changed in v" + version + " first."
                : !HasEntry(text, version)
                    ? "Build refused: Docs/Changelog.txt has no entry for v" + version
                      + " (a line '== v" + version + " (date) ==' and what changed under it)."
                    : "";
    }
}
