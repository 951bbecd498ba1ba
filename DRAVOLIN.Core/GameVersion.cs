/*
 * Exposes the game design version string and a display label.
 */
namespace DRAVOLIN.Core
{
    /// <summary>Game design version.</summary>
    public static class GameVersion
    {
        public const string Current = "1.24";
        /// <summary>
        /// Adds a leading v, so "1.24" reads "v1.24".
        /// </summary>
        public static string Label => $"v{Current}";
    }
}
