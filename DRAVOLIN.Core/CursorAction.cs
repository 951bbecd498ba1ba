namespace DRAVOLIN.Core
{
    /// <summary>
    /// Byte-backed, with values numbered from 0 in this order, so inserting a member shifts the
    /// rest.
    /// </summary>
    public enum CursorAction : byte
    {
        None,
        Move,
        Attack,
        ChopWood,
        MineSilver,
        Repair,
        Garrison,
        // Demolishing the own building under the cursor: the Del key's word, it carries no right-click hint.
        Demolish,
    }
}
