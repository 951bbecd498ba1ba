/*
 * Keeps a rolling buffer of log lines, dropping the oldest so it never holds more than
 * LogLinesKept lines or LogMax characters, each line counted with one newline.
 */
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>Keeps the latest lines of the game's log for a report.</summary>
    public sealed class ReportLog
    {
        readonly Queue<string> _lines = new Queue<string>();
        int _chars;

        public int Count
        {
            get { return _lines.Count; }
        }

        public int Chars
        {
            get { return _chars; }
        }

        public void Add(string line)
        {
            line = line ?? "";
            _lines.Enqueue(line);
            // The extra 1 counts the newline that Text joins with.
            _chars += line.Length + 1;

            // A line of LogMax characters or more ends up removing every line, itself included.
            while (_lines.Count > BugReport.LogLinesKept || _chars > BugReport.LogMax)
            {
                _chars -= _lines.Dequeue().Length + 1;
            }
        }

        public void Clear()
        {
            _lines.Clear();
            _chars = 0;
        }

        public string Text
        {
            get { return string.Join("\n", _lines); }
        }
    }
}
