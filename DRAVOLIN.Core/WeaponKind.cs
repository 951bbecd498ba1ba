namespace DRAVOLIN.Core
{
    // Medkit: the field medkit, unlocked at the armory like a gun; the unlock order carries it as 200.
    public enum WeaponKind : byte { Revolver, Rifle, Shotgun, Knife, Dynamite, Medkit = 200 }
}
