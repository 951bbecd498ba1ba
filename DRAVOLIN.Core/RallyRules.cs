/*
 * Stores and computes the points where new units gather. RallyBoard keeps one optional point per
 * team and trainer slot, for Red and Blue only. Other teams and out-of-range slots are silently
 * ignored on every call. RallyRules gives the fallback point in front of the desk and the point at
 * a building's edge where a unit steps out toward its target.
 */
using System;

namespace DRAVOLIN.Core
{
    public sealed class RallyBoard
    {
        /// <summary>
        /// Red is row 0 and Blue is row 1. Any other team gets -1, which every caller treats as "do
        /// nothing".
        /// </summary>
        private static int TeamIndex(Team t) => t == Team.Blue ? 1 : t == Team.Red ? 0 : -1;
        private static bool Ok(TrainerSlot s) => (byte)s < 5;

        public void Set(Team team, TrainerSlot slot, float x, float z)
        {
            int t = TeamIndex(team);
            if (t < 0 || !Ok(slot)) return;
            int i = (byte)slot;
            _has[t, i] = true; _x[t, i] = x; _z[t, i] = z;
        }

        /// <summary>
        /// Only the flag is cleared. The old coordinates stay in the arrays but are unreachable
        /// through TryGet.
        /// </summary>
        public void Clear(Team team, TrainerSlot slot)
        {
            int t = TeamIndex(team);
            if (t >= 0 && Ok(slot)) _has[t, (byte)slot] = false;
        }

        public bool Has(Team team, TrainerSlot slot)
        {
            int t = TeamIndex(team);
            return t >= 0 && Ok(slot) && _has[t, (byte)slot];
        }

        /// <summary>
        /// Both outputs are 0 when no point is set, so the caller must check the return value.
        /// </summary>
        public bool TryGet(Team team, TrainerSlot slot, out float x, out float z)
        {
            x = z = 0f;
            if (!Has(team, slot)) return false;
            int t = TeamIndex(team), i = (byte)slot;
            x = _x[t, i]; z = _z[t, i];
            return true;
        }

        public void Clear()
        {
            for (int t = 0; t < 2; t++)
                for (int s = 0; s < 5; s++) _has[t, s] = false;
        }

        private readonly bool[,] _has = new bool[2, 5];
        private readonly float[,] _x = new float[2, 5];
        private readonly float[,] _z = new float[2, 5];
    }

    public static class RallyRules
    {
        public const float DeskAhead = 6f;
        public const float ExitGap = 1.5f;

        public const string MsgBuildingRally = "Rally point of this building set";
        public const string MsgBuildingHint = "RMB on the map: rally point for this building";
        public const string MsgSelectBuilding = "Select a training building, then RMB on the map sets its rally point";
        public const string MsgDefault = "Rally point: in front of the marshal's desk";

        /// <summary>
        /// Normalises the facing so DeskAhead is a true distance. Desk (0,0) facing (3,4) gives
        /// length 5 and the point (3.6, 4.8). A near-zero facing falls back to +z.
        /// </summary>
        public static void DefaultPoint(float deskX, float deskZ, float frontX, float frontZ,
            out float x, out float z)
        {
            float len = (float)Math.Sqrt(frontX * frontX + frontZ * frontZ);
            if (len < 0.0001f) { frontX = 0f; frontZ = 1f; len = 1f; }
            x = deskX + frontX / len * DeskAhead;
            z = deskZ + frontZ / len * DeskAhead;
        }

        /// <summary>
        /// Places the exit at half+1.5 from the building centre, in the direction of the target.
        /// Building at (0,0), half 2, target (10,0) gives (3.5, 0). A target inside that radius
        /// uses the facing (fx,fz) instead, and then +z if the facing is zero.
        /// </summary>
        public static void ExitPoint(float bx, float bz, float half,
            float tx, float tz, float fx, float fz, out float x, out float z)
        {
            float dx = tx - bx, dz = tz - bz;
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);
            if (dist < half + ExitGap)
            {
                dx = fx; dz = fz; dist = (float)Math.Sqrt(dx * dx + dz * dz);
                if (dist < 0.0001f) { dx = 0f; dz = 1f; dist = 1f; }
            }

            float step = half + ExitGap;
            x = bx + dx / dist * step;
            z = bz + dz / dist * step;
        }
    }
}
