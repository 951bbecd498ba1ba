namespace DRAVOLIN.Core
{
    public enum Role : byte { Soldier, King }
}
