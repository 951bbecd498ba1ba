/*
 * Checks and packs a player's bug report or suggestion without any engine calls. Validate runs on
 * the raw title and description. BuildJson then tags the title, wraps the description with the
 * project line and optional context, cuts each field to its limit and escapes it through Field
 * into one JSON object. PlainText makes the same report as text for an offline copy. JsonValue
 * reads single fields back out of the service's reply, and LogLine formats the lines that
 * ReportLog keeps for the log field.
 */
using System;
using System.Globalization;
using System.Text;

namespace DRAVOLIN.Core
{
    /// <summary>Testable half of the bug report screen (no engine API).</summary>
    public static class BugReport
    {
        public enum Kind : byte { Bug, Suggestion }

        public const string ProjectLine = "Project: Front & Fort: Silver Valley (FF)";

        public const int TitleMin = 3;
        public const int ServiceTitleMax = 200;

        /// <summary>Tag put in front of every report title.</summary>
        public const string ProjectTag = "[F&F]";

        /// <summary>
        /// 194 plus the 5-character tag and its space is exactly the 200 the service allows.
        /// </summary>
        public const int TitleMax = 194;   // with the automatic tag still ~200 (service limit)
        public const int DescriptionMax = 10000;
        /// <summary>
        /// Leaves room within DescriptionMax for the project line and context that Body adds.
        /// </summary>
        public const int UserDescriptionMax = 9900;

        public const int LogMax = 18000;
        public const int LogLinesKept = 400;
        public const int LogLineMax = 400;

        public const int RequestMax = 60000;

        public const string MsgTitleShort = "The title needs at least {0} characters.";
        public const string MsgTitleLong = "The title can have at most {0} characters.";
        public const string MsgTitleLines = "The title must be a single line.";
        public const string MsgNoDescription = "Describe what happened.";
        public const string MsgDescriptionLong = "The description can have at most {0} characters.";

        public const string MsgSent = "Thanks! Report #{0} was sent to the developers.";
        public const string MsgNoAnswer = "No answer from the report server – check your connection and try again later.";
        public const string MsgServerCode = "The report server answered {0} – try again later.";

        public const string MsgSavedOffline =
            "Sending is not set up yet: the report is copied to the clipboard and saved to {0}. Paste it to the developers on Discord, thank you!";

        /// <summary>Puts the project tag in front of the title unless it already starts with it.</summary>
        public static string TaggedTitle(string title)
        {
            // Null becomes empty; a title that already carries the tag is not tagged twice.
            title = (title ?? "").Trim();

            if (!title.StartsWith(ProjectTag, StringComparison.Ordinal))
            {
                title = ProjectTag + " " + title;
            }

            // Final cap at the service limit; a title within TitleMax never reaches it.
            return title.Length <= ServiceTitleMax ? title : title.Substring(0, ServiceTitleMax);
        }

        /// <returns>error to show the player; null if the report may be sent</returns>
        public static string Validate(string title, string description, out int arg)
        {
            // arg carries the limit to fill into the message's {0}; it stays 0 for messages
            // without a placeholder.
            arg = 0;
            title = (title ?? "").Trim();
            description = (description ?? "").Trim();

            // Checks run in this order on the trimmed text and the first failure wins, so a long
            // multi-line title reports its length first.
            if (title.Length < TitleMin)
            {
                arg = TitleMin;
                return MsgTitleShort;
            }

            if (title.Length > TitleMax)
            {
                arg = TitleMax;
                return MsgTitleLong;
            }

            // Trim only removes line breaks at the ends, so any found here are inside the title.
            if (title.IndexOfAny(new[] { '\n', '\r' }) >= 0)
            {
                return MsgTitleLines;
            }

            if (description.Length < 1)
            {
                return MsgNoDescription;
            }

            if (description.Length > UserDescriptionMax)
            {
                arg = UserDescriptionMax;
                return MsgDescriptionLong;
            }

            return null;
        }

        public static string Body(string description, string context)
        {
            // The cut happens after the project line is added, so the whole body stays within
            // DescriptionMax.
            string body = ProjectLine + "\n\n" + (description ?? "").Trim();
            if (body.Length > DescriptionMax)
            {
                body = body.Substring(0, DescriptionMax);
            }

            // Context is added whole or not at all: only when body, context and 8 more characters
            // fit within DescriptionMax.
            if (!string.IsNullOrEmpty(context) && body.Length + context.Length + 8 <= DescriptionMax)
            {
                body += "\n\n---\n" + context;
            }

            return body;
        }

        public static string BuildJson(Kind kind, string title, string description, string context, string version,
            string os, string playerName, string log)
        {
            // A null log is allowed and simply leaves the log field out.
            if (log != null && log.Length > LogMax)
            {
                log = log.Substring(log.Length - LogMax); // the end of the log is what shows
            }

            // Capacity guess: the fixed fields plus the log, which is usually the largest part.
            var sb = new StringBuilder(256 + (log?.Length ?? 0));
            sb.Append('{');
            // A suggestion is sent with the type enhancement.
            Field(sb, "type", kind == Kind.Bug ? "bug" : "enhancement");
            sb.Append(',');
            Field(sb, "title", TaggedTitle(title));
            sb.Append(',');
            Field(sb, "description", Body(description, context));
            sb.Append(',');
            Field(sb, "version", Single(version, 100));
            sb.Append(',');
            Field(sb, "os", Single(os, 100));

            // Who reported it - omitted when empty
            if (!string.IsNullOrWhiteSpace(playerName))
            {
                // The comma and the field are added together so the JSON stays well formed when
                // the field is left out.
                sb.Append(',');
                Field(sb, "playerName", Single(playerName, 100));
            }

            if (!string.IsNullOrEmpty(log))
            {
                sb.Append(',');
                Field(sb, "log", log);
            }

            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>Offline copy of the report as plain text.</summary>
        public static string PlainText(Kind kind, string title, string description, string context, string version,
            string os, string log)
        {
            // Unlike BuildJson, this has no player name and no log cut; the log goes in as given.
            var sb = new StringBuilder();
            sb.Append(kind == Kind.Bug ? "[BUG] " : "[SUGGESTION] ").Append(TaggedTitle(title)).Append('\n');
            sb.Append(Single(version, 100)).Append(" · ").Append(Single(os, 100)).Append("\n\n");
            sb.Append(Body(description, context));
            if (!string.IsNullOrEmpty(log))
            {
                sb.Append("\n\n--- log ---\n").Append(log);
            }

            return sb.ToString();
        }

        /// <summary>JSON keeps newlines and tabs; title and version are single-line.</summary>
        public static string Single(string s, int max)
        {
            // Line breaks become spaces before trimming, then the text is cut to max characters.
            s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        public static void Field(StringBuilder sb, string name, string value)
        {
            // The name is written as given, without escaping.
            sb.Append('"').Append(name).Append("\":\"");
            string s = value ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        continue;
                    case '\\':
                        sb.Append("\\\\");
                        continue;
                    case '\n':
                        sb.Append("\\n");
                        continue;
                    case '\r':
                        sb.Append("\\r");
                        continue;
                    case '\t':
                        sb.Append("\\t");
                        continue;
                }

                if (c < 0x20)
                {
                    sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                }
                else
                {
                    sb.Append(c);
                }
            }

            sb.Append('"');
        }

        /// <summary>Reads one top-level string (or bare value) field out of the service's reply. No engine, no JSON library.</summary>
        /// <returns>"" when the key is absent or there is nothing after it.</returns>
        public static string JsonValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json))
            {
                return "";
            }

            // Finds the first occurrence of the quoted key anywhere in the text, then the first
            // colon after it.
            int at = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (at < 0)
            {
                return "";
            }

            // The search starts just past the quoted key: at plus the key length plus its two
            // quotes.
            int colon = json.IndexOf(':', at + key.Length + 2);
            if (colon < 0)
            {
                return "";
            }

            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i]))
            {
                i++;
            }

            if (i >= json.Length)
            {
                return "";
            }

            // A number, true or false reads up to the next , or }
            if (json[i] != '"')
            {
                int end = i;
                // For example {"id": 42} yields 42, with surrounding spaces trimmed.
                while (end < json.Length && json[end] != ',' && json[end] != '}')
                {
                    end++;
                }

                return json.Substring(i, end - i).Trim();
            }

            // A string, with the escapes Field() writes back out
            var sb = new StringBuilder();
            i++;
            while (i < json.Length)
            {
                char c = json[i];
                // An unescaped quote ends the string; without one, the rest of the text is
                // returned.
                if (c == '"')
                {
                    break;
                }

                // A backslash as the very last character is kept as a plain character.
                if (c != '\\' || i + 1 >= json.Length)
                {
                    sb.Append(c);
                    i++;
                    continue;
                }

                char n = json[++i];
                switch (n)
                {
                    case 'n':
                        sb.Append('\n');
                        break;
                    case 'r':
                        sb.Append('\r');
                        break;
                    case 't':
                        sb.Append('\t');
                        break;
                    case 'u':
                        // Needs four characters after the u; if they don't parse as hex, nothing
                        // is appended for the escape.
                        if (i + 4 < json.Length && int.TryParse(json.Substring(i + 1, 4), NumberStyles.HexNumber,
                                CultureInfo.InvariantCulture, out int code))
                        {
                            sb.Append((char)code);
                            i += 4;
                        }

                        break;
                    default:
                        // Any other escaped character, such as a quote, slash or backslash, stands
                        // for itself.
                        sb.Append(n);
                        break;
                }

                i++;
            }

            return sb.ToString();
        }

        /// <summary>One line for the ring buffer: time, [type] only when it says anything, the message, the first frame of the trace.</summary>
        public static string LogLine(string time, string type, string message, string stackTrace)
        {
            // Type Log, or no type, gets neither a type tag nor a stack frame.
            bool plainLog = string.IsNullOrEmpty(type) || type == "Log";
            string line = "[" + time + "] " + (plainLog ? "" : type + ": ") + message;
            if (!plainLog)
            {
                // Only the first line of the trace is kept.
                string frame = (stackTrace ?? "").Split('\n')[0].Trim();
                if (frame.Length > 0)
                {
                    line += "  @ " + frame;
                }
            }

            // Cut lines keep 400 characters plus an ellipsis, so they can be one character longer
            // than LogLineMax.
            return line.Length <= LogLineMax ? line : line.Substring(0, LogLineMax) + "…";
        }
    }
}
