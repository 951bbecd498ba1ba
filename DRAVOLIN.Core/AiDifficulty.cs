namespace DRAVOLIN.Core
{
    /// <summary>How strong the computer opponent plays, weakest to strongest.</summary>
    public enum AiDifficulty : byte { Easy, Normal, Hard }
}
