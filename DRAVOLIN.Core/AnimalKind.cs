namespace DRAVOLIN.Core
{
    /// <summary>
    /// Backed by a byte; add new kinds above Count so Count stays the bound.
    /// </summary>
    public enum AnimalKind : byte
    {
        Deer,
        Stag,
        Wolf,
        Fox,
        Rabbit,
        Cow,
        Bull,
        Pig,
        Goat,
        Sheep,
        Chicken,
        Horse,
        Donkey,
        Grizzly,
        Cat,
        Rat,
        // Count: how many kinds there are (the bound for a kind byte off the wire), not an animal.
        Count,
    }
}
