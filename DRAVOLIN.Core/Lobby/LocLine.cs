/*
 * Holds a format key and arguments, formatting with string.Format only in ToString; null key and
 * null arguments become empty, and an empty key formats to an empty string.
 */
namespace DRAVOLIN.Core.Lobby
{
    /// <summary>A format key plus its arguments, formatted only when shown.</summary>
    public readonly struct LocLine
    {
        public static readonly LocLine None = new LocLine(string.Empty);
        public readonly string Key;
        public readonly string[] Args;
        public LocLine(string key, params string[] args)
        {
            Key = key ?? string.Empty; Args = args ?? System.Array.Empty<string>();
        }
        public bool IsEmpty => string.IsNullOrEmpty(Key);
        public override string ToString() => IsEmpty ? string.Empty : string.Format(Key, Args);
    }
}
