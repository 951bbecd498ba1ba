/*
 * Packs one command into a struct: Type names the action, and the other fields hold values such as
 * a good, tech, target, building or point.
 */
using DRAVOLIN.Core;
using UnityEngine;

namespace DRAVOLIN
{
    public struct KingAction
    {
        /// <summary>
        /// None is 0, so a default KingAction has Type None.
        /// </summary>
        public enum Kind { None, Upgrade, HireGuard, HireHealer, ToggleGate, Build, RebuildGate, SendGuards, RecallGuards, HoldLode, Unlock, AttackWave, Research, Stagecoach, Raid, StakeClaim, TakePoint, Sell }
        public MarketGood Good;
        public Tech Tech;
        public WeaponKind Weapon;
        public Unit Target;
        public Kind Type;
        public BuildingType Building;
        public Vector3 Point;
        public float Yaw;
        public RecruitKind Recruit;
        public bool EnemyHeld;
    }
}
