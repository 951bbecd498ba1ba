namespace DRAVOLIN.Core
{
    public enum CursorAction : byte
    {
        None,
        Move,
        Attack,
        ChopWood,
        MineSilver,
        Repair,
        Garrison,
    }
}
