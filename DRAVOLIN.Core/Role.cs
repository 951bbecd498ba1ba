namespace DRAVOLIN.Core
{
    // Spectator: watches the match without playing a side; FogView draws every mesh for him.
    public enum Role : byte { Gunslinger, Marshal, Spectator }
}
