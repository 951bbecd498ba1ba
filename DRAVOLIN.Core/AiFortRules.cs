using System;

namespace DRAVOLIN.Core
{
    // One piece's orders: where it stands and which way its gun faces.
    public readonly struct FortSlot
    {
        public readonly float X; public readonly float Z; public readonly float Yaw;
        public FortSlot(float x, float z, float yaw) { X = x; Z = z; Yaw = yaw; }
    }

    // The AI wall as a ring around the keep, pure maths: span slots on the chord of the
    // circle, spread either side of the bearing to the enemy, the gate dead ahead, and watch
    // towers inboard of the wall line with their guns facing outward.
    public static class AiFortRules
    {
        public const float WallRadius = 30f;        // m
        public const float TowerInset = 4.5f;       // m inboard of the span line
        public const float MaxHalfArc = 150f;       // degrees either side of the enemy bearing
        public const float FirstTowerDegrees = 12f; public const float TowerStepDegrees = 26f;
        // Degrees either side of the enemy bearing that OnWallLine accepts.
        public const float ReserveHalfArc = 100f;
        /// <summary>
        /// Degrees per radian, and radians per degree.
        /// </summary>
        const float Deg = 57.29578f; const float Rad = 0.017453292f;

        // The angular pitch one span of the given chord length needs from the given radius.
        // Solved from the chord, not the arc: asin of a chord over its own radius keeps every
        // span on the circle however long the piece is or however close in.
        public static float StepDegrees(float segment, float radius)
        {
            if (segment <= 0f || radius <= 0f) return 0f;
            // Clamping keeps Asin's argument at 1 or below, so a chord longer than the diameter
            // gives 180° rather than NaN. For example, segment 6 and radius 30 give 2·asin(0.1) ≈
            // 11.48°.
            double arg = Math.Min(1.0, segment / (2.0 * radius));
            return (float)(2.0 * Math.Asin(arg)) * Deg;
        }
        // The largest number of span slots whose centres all stand inside the arc:
        // 1 + 2 * floor(MaxHalfArc / StepDegrees).
        public static int WallSlots(float segment, float radius)
        {
            float step = StepDegrees(segment, radius);
            if (step <= 0f) return 0;
            // For example, a 11.48° step gives floor(150 / 11.48) = 13, so 1 + 26 = 27 slots.
            return 1 + 2 * (int)Math.Floor(MaxHalfArc / step);
        }
        // Index 0 is dead ahead, 1.. alternate +1,-1,+2,-2...
        public static int Side(int index)
        {
            if (index <= 0) return 0;
            // Index 1 gives +1, 2 gives -1, 3 gives +2, 4 gives -2.
            int mag = (index + 1) / 2;
            return index % 2 == 1 ? mag : -mag;
        }
        public static int TowerSlots
        {
            get { int per = 0;
                  // The angles run 12, 38, 64, 90, 116 and 142, which is 6 per side and 12 in all.
                  for (float mag = FirstTowerDegrees; mag <= MaxHalfArc; mag += TowerStepDegrees) per++;
                  return per * 2; }
        }
        static double Bearing(float homeX, float homeZ, float enemyX, float enemyZ)
        {
            double ax = enemyX - homeX, az = enemyZ - homeZ;
            // When the keep and the enemy coincide, Atan2 has no direction to give, so the bearing
            // falls back to 0 (the +X axis).
            return ax * ax + az * az < 1e-6 ? 0 : Math.Atan2(az, ax);
        }
        // The yaw facing away from the keep, wrapped into [0, 360).
        static float YawOutward(double angle)
        {
            // Turns a maths angle (counterclockwise from +X) into yaw: angle 0 gives 90, and angle
            // 180 gives -90, which wraps to 270.
            float yaw = (90f - (float)angle * Deg) % 360f;
            return yaw < 0f ? yaw + 360f : yaw;
        }
        // A span slot: its centre on the chord, not the circle, so the piece's ends are what
        // reach the radius.
        public static FortSlot WallSlot(float homeX, float homeZ, float enemyX, float enemyZ,
            float segment, float radius, int index)
        {
            double step = StepDegrees(segment, radius) * Rad;
            double angle = Bearing(homeX, homeZ, enemyX, enemyZ) + Side(index) * step;
            // The chord's midpoint lies radius·cos(step/2) from the keep, for example
            // 30·cos(5.74°) ≈ 29.85 m.
            double centre = radius * Math.Cos(step * 0.5);
            return new FortSlot(homeX + (float)(Math.Cos(angle) * centre),
                                homeZ + (float)(Math.Sin(angle) * centre),
                                YawOutward(angle));
        }
        // The gate is the centre of the front: dead ahead, index 0 of the same ring, 6 m wide.
        // An odd number of spans keeps one of them centred on it.
        public static int GateSlots(float segment)
        {
            if (segment <= 0f) return 0;
            // For example, segment 4 gives 1.5, which rounds to 2 and is bumped to 3; segment 12
            // gives 0.5, which rounds to 1.
            int n = (int)Math.Round(6f / segment, MidpointRounding.AwayFromZero);
            if (n < 1) n = 1;
            return n % 2 == 1 ? n : n + 1;
        }
        public static FortSlot GateSlot(float homeX, float homeZ, float enemyX, float enemyZ, float radius)
        {
            return WallSlot(homeX, homeZ, enemyX, enemyZ, 6f, radius, 0);
        }
        // Towers start FirstTowerDegrees off the bearing and step TowerStepDegrees per pair,
        // alternating sides, TowerInset inboard of the wall line.
        public static FortSlot TowerSlot(float homeX, float homeZ, float enemyX, float enemyZ,
            float radius, int index)
        {
            // Indices 0 and 1 sit at ±12°, 2 and 3 at ±38°, and so on; even indices take the
            // positive side.
            int per = Math.Max(0, index) / 2;
            float magnitude = FirstTowerDegrees + per * TowerStepDegrees;
            double angle = Bearing(homeX, homeZ, enemyX, enemyZ) +
                (index % 2 == 0 ? magnitude : -magnitude) * Rad;
            // The 1 m floor keeps towers off the keep's centre when the radius is small.
            double towerRadius = Math.Max(1.0, radius - TowerInset);
            return new FortSlot(homeX + (float)(Math.Cos(angle) * towerRadius),
                                homeZ + (float)(Math.Sin(angle) * towerRadius), YawOutward(angle));
        }
        // Whether an offset from the keep lies in the band of the wall line (from the tower
        // line less 2 m to 1 m outside the wall, widened by margin) and within ReserveHalfArc
        // of the bearing to the enemy.
        public static bool OnWallLine(float dx, float dz, float toEnemyX, float toEnemyZ,
            float radius, float margin)
        {
            double distance = Math.Sqrt(dx * dx + dz * dz);
            // For radius 30 and margin 0, the band runs from 23.5 m to 31 m.
            if (distance < radius - TowerInset - 2f - margin || distance > radius + 1f + margin) return false;
            double enemy = Math.Sqrt(toEnemyX * toEnemyX + toEnemyZ * toEnemyZ);
            // At the keep itself, or with no direction to the enemy, there is no angle to test, so
            // the band alone decides.
            if (distance < 0.001 || enemy < 0.001) return true;
            // This compares cosines: cos(100°) ≈ -0.17, so spots slightly behind the side line
            // still pass.
            return (dx * toEnemyX + dz * toEnemyZ) / (distance * enemy) >= Math.Cos(ReserveHalfArc * Rad);
        }
}
}
