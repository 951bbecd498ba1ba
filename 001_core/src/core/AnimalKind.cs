namespace DRAVOLIN.Core
{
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
    }
}
