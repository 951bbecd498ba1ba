/*
 * Tracks rounds in a gun magazine: it starts full, TryFire spends one round while any remain and
 * reports false when empty, and Reload refills to Size.
 */
namespace DRAVOLIN.Core
{
    /// <summary>Rounds left in a gun's magazine.</summary>
    public struct Magazine
    {
        public int Rounds;
        public readonly int Size;

        public Magazine(int size)
        {
            Size = size;
            Rounds = size;
        }

        public bool IsFull => Rounds >= Size;
        public bool IsEmpty => Rounds <= 0;

        public bool TryFire()
        {
            if (Rounds <= 0) return false;
            Rounds--;
            return true;
        }

        public void Reload()
        {
            Rounds = Size;
        }
    }
}
