/*
 * Plain struct of figures about the marshal and the throne; a default one holds zeros, false and
 * Era.Camp.
 */
namespace DRAVOLIN.Core
{
    public struct MarshalSituation
    {
        public float HealthFraction;
        public Era Era;
        public float NearestEnemyToThrone;
        public int EnemiesNearThrone;
        public int DefendersNearThrone;
        public bool GateDestroyed;
        public float SecondsSinceLastEnemyNearThrone;
        public float SecondsOnFoot;
        public float NearestEnemyToMarshal;
    }
}
