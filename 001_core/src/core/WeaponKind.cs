namespace DRAVOLIN.Core
{
    public enum WeaponKind : byte { Revolver, Rifle, Shotgun, Knife, Dynamite }
}
