/*
 * Music moods; None is zero, so a zeroed field names no mood.
 */
namespace DRAVOLIN.Core
{
    public enum MusicMood : byte
    {
        None,
        Menu,
        Lobby,
        Game,
        Train,
        Danger,
    }
}
