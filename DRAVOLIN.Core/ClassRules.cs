using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Player-only gunslinger classes (points6.md). Classes start the way they fight – a
    /// shotgunner with a shotgun and 150 health, a sharpshooter with the rifle in hand and a
    /// scope, a dynamiter with four sticks who can blow himself up where he stands, a doc with
    /// three medkits that also patch up the allies nearby.
    ///
    /// Unlocks follow the settlement's buildings: the shotgunner needs the Cantina, the
    /// sharpshooter the Telegraph, the dynamiter the dynamite era, the doc a doctor's office.
    /// </summary>
    public static class ClassRules
    {
        /// <summary>
        /// IsRetired treats any class value at or above Count as gone.
        /// </summary>
        public const int Count = 7;

        /// <summary>The shotgunner's health (everyone else keeps the stock 100).</summary>
        public const int ShotgunnerHealth = 150;
        public const float RepeaterCooldownMul = 0.6f;
        public const float RepeaterSpread = 1.4f;
        public const float CrewCooldownMul = 0.6f;
        public const float CrewRangeMul = 1.25f;
        public const float ScopeDamageMul = 1.25f;
        public const float ScopeRangeMul = 1.3f;
        public const float ScopeFovMul = 0.4f;                // hipfire sight while aiming down it
        public const float LastStandHoldSeconds = 1.2f;
        public const float LastStandDamageMul = 1.6f;
        public const float LastStandRadiusMul = 1.3f;
        public const float ChangeRadius = 25f;
        public const string MsgSwitched = "Class: {0}";
        public const string MsgSwitchWhere = "Change the class in your settlement or at a forward camp";
        public const string MsgChosen = "Next life: {0}";

        /// <summary>Gone for good: the rider and the gunner, and anything past Count.</summary>
        public static bool IsRetired(GunslingerClass c) { return c == GunslingerClass.Rider || c == GunslingerClass.Gunner || (int)c >= Count; }

        // ---- unlocks (README's own building gates; sawblade-settlement.md adds the Stables) ----

        /// <summary>
        /// The settlement's buildings already standing: whoever builds a prerequisite – the
        /// player (BUILD panel), the marshal (brain) or the auto point (worker) – unlocks the
        /// class for everyone who lives there. Deputy is always unlocked.
        /// </summary>
        public struct Unlocks
        {
            public Era Era;
            public Era DynamiteEra;                            // the dynamiter's gate: fort on the fort maps, the town on the frontier town (desperado.md)
            public bool Rifle;
            public bool Telegraph;
            public bool DoctorOffice;                         // the doc's gate
            public bool Stables;                              // README: trains mounted units and mules
            public bool Gatling;
            public bool Cantina;                              // the shotgunner's gate
        }

        /// <summary>
        /// The deputy is always unlocked; unknown and retired classes never are. The Rifle, Stables
        /// and Gatling flags are not read here.
        /// </summary>
        public static bool Unlocked(GunslingerClass c, in Unlocks u)
        {
            switch (c)
            {
                case GunslingerClass.Deputy: return true;
                case GunslingerClass.Shotgunner: return u.Cantina;
                case GunslingerClass.Sharpshooter: return u.Telegraph;
                // The dynamiter's gate compares eras by Era's declared order, so each map's
                // DynamiteEra decides it.
                case GunslingerClass.Dynamiter: return u.Era >= u.DynamiteEra;
                case GunslingerClass.Doc: return u.DoctorOffice;
                default: return false;
            }
        }

        /// <summary>
        /// Body scale of a class on the model: stocky men read bigger, hunched men smaller. Deputies
        /// keep the default scale.
        /// </summary>
        public static float BodyScale(GunslingerClass c)
        {
            switch (c)
            {
                case GunslingerClass.Shotgunner: return 1.1f;
                case GunslingerClass.Doc: return 0.95f;
                case GunslingerClass.Dynamiter: return 0.96f;
                default: return 1f;
            }
        }

        /// <summary>Body scale of an NPC kind: the Doctor and the Mexican shotgunner fight with these bodies (npc-classes.md).</summary>
        public static float NpcBodyScale(RecruitKind k)
        {
            switch (k)
            {
                case RecruitKind.Doctor: return 0.95f;
                case RecruitKind.ShotgunMexican: return 1.1f;
                default: return 1f;
            }
        }

        // ---- mechanics ----

        public static int Health(GunslingerClass c)
        {
            return c == GunslingerClass.Shotgunner ? ShotgunnerHealth : 100;
        }

        /// <summary>The weapon a class is trained with, free: the sharpshooter (rifle), the dynamiter (dynamite) and the shotgunner (shotgun) wake up with theirs; everyone else owns nothing.</summary>
        public static WeaponKind? OwnWeapon(GunslingerClass c)
        {
            switch (c)
            {
                case GunslingerClass.Sharpshooter: return WeaponKind.Rifle;
                case GunslingerClass.Dynamiter: return WeaponKind.Dynamite;
                case GunslingerClass.Shotgunner: return WeaponKind.Shotgun;
                default: return null;
            }
        }

        /// <summary>
        /// Whether a class may be armed with a weapon: its own weapon, otherwise the revolver for
        /// everyone but the dynamiter; never the knife.
        /// </summary>
        public static bool AllowsWeapon(GunslingerClass c, WeaponKind w)
        {
            // The class's own weapon is checked first. A class with none has a null own weapon,
            // which never matches.
            WeaponKind? own = OwnWeapon(c);
            if (own == w) return true;
            if (w == WeaponKind.Knife) return false;
            return w == WeaponKind.Revolver && c != GunslingerClass.Dynamiter;
        }

        /// <summary>Whether a class carries a weapon: allowed, and either its own or one the armory has.</summary>
        public static bool Carries(GunslingerClass c, WeaponKind w, bool armoryHasIt)
        {
            // A class's own weapon needs no armory stock. A deputy's revolver still needs
            // armoryHasIt to be true.
            return AllowsWeapon(c, w) && (OwnWeapon(c) == w || armoryHasIt);
        }

        public static WeaponKind StartWeapon(GunslingerClass c)
        {
            // A class without an own weapon gets the default value of WeaponKind.
            return OwnWeapon(c).GetValueOrDefault();
        }

        public static float CooldownMul(GunslingerClass c, WeaponKind w)
        {
            // This is always 1: no class changes the rate of fire.
            return 1f; // points6.md took the shotgunner's rate-of-fire bonus back out
        }

        /// <summary>Extra cone degrees on every shot the class fires (points6.md took the shotgunner's repeater jitter back out).</summary>
        public static float ExtraSpread(GunslingerClass c, WeaponKind w)
        {
            return 0f;
        }

        public static float DamageMul(GunslingerClass c, WeaponKind w)
        {
            // Only the sharpshooter holding the rifle gets the scope bonuses, 1.25 on damage and
            // 1.3 on range.
            return c == GunslingerClass.Sharpshooter && w == WeaponKind.Rifle ? ScopeDamageMul : 1f;
        }

        public static float RangeMul(GunslingerClass c, WeaponKind w)
        {
            return c == GunslingerClass.Sharpshooter && w == WeaponKind.Rifle ? ScopeRangeMul : 1f;
        }
        public static float AimFov(GunslingerClass c, WeaponKind w)
        {
            // Every other case returns 0, not 1, to mean no scope. Multiplying a field of view by
            // it would zero it.
            return c == GunslingerClass.Sharpshooter && w == WeaponKind.Rifle ? ScopeFovMul : 0f;
        }

        /// <summary>Sticks carried (the deputy carries one too).</summary>
        public static int DynamiteSticks(GunslingerClass c)
        {
            // The dynamiter carries 4 sticks, the deputy 1, and every other class none.
            return c == GunslingerClass.Dynamiter ? 4 : (c == GunslingerClass.Deputy ? 1 : 0);
        }

        /// <summary>The dynamiter may blow himself up where he stands while he has a stick left.</summary>
        public static bool CanLastStand(GunslingerClass c, int sticksLeft)
        {
            // With no stick left even the dynamiter cannot blow himself up.
            return c == GunslingerClass.Dynamiter && sticksLeft > 0;
        }

        /// <summary>Medkits carried (everyone else carries one).</summary>
        public static int MedkitCharges(GunslingerClass c)
        {
            return c == GunslingerClass.Doc ? 3 : 1;
        }

        /// <summary>The doc fixes allies up too: the medkit's sphere over nearby comrades (points6.md reuses the sphere).</summary>
        public static float HealAlliesRadius(GunslingerClass c)
        {
            // Every class but the doc has a zero radius, meaning no sphere over allies.
            return c == GunslingerClass.Doc ? 4f : 0f;
        }

        // ---- view strings ----

        public static string Name(GunslingerClass c)
        {
            switch (c)
            {
                case GunslingerClass.Deputy: return "Gunslinger";
                case GunslingerClass.Shotgunner: return "Shotgun man";
                case GunslingerClass.Sharpshooter: return "Sharpshooter";
                case GunslingerClass.Dynamiter: return "Dynamiter";
                case GunslingerClass.Doc: return "Doc";
                case GunslingerClass.Rider: return "Rider";
                case GunslingerClass.Gunner: return "Gunner";
                default: return "?";
            }
        }

        /// <summary>What a class starts the life with.</summary>
        public static string Gear(GunslingerClass c)
        {
            switch (c)
            {
                case GunslingerClass.Deputy: return "Revolver and every gun of the armory, a medkit and a stick of dynamite";
                case GunslingerClass.Shotgunner: return "Shotgun and revolver, 150 health – the toughest in the fight";
                case GunslingerClass.Sharpshooter: return "Long rifle with a scope: longer range, harder hits";
                case GunslingerClass.Dynamiter: return "Knife and four sticks of dynamite; hold H to blow himself up";
                case GunslingerClass.Doc: return "Revolver and three medkits that also heal allies nearby";
                default: return "";
            }
        }

        /// <summary>What the armory's class page shows as requirement ('needs a cantina' …); empty for the deputy.</summary>
        public static string Needs(GunslingerClass c)
        {
            switch (c)
            {
                case GunslingerClass.Shotgunner: return "needs a cantina";
                case GunslingerClass.Sharpshooter: return "needs a telegraph office";
                case GunslingerClass.Dynamiter: return "needs dynamite (the fort; Desperado: the frontier town)";
                case GunslingerClass.Doc: return "needs a doctor's office";
                default: return "";
            }
        }

        /// <summary>The next unlocked class after the given one (cycling), for the armory's class step.</summary>
        public static GunslingerClass NextUnlocked(GunslingerClass current, in Unlocks u)
        {
            // A class outside Playable, such as a retired one, gives -1 here, so the scan begins
            // at the deputy.
            int start = Array.IndexOf(Playable, current);
            // The deputy is in Playable and always unlocked, so one cycle always finds a class.
            // The scan can land back on the current class.
            for (int step = 1; step <= Playable.Length; step++)
            {
                // Adding the length keeps the index non-negative.
                GunslingerClass c = Playable[(start + step + Playable.Length) % Playable.Length];
                if (Unlocked(c, u)) return c;
            }
            return GunslingerClass.Deputy;
        }

        /// <summary>What the armory shows for a requested class: locked ones step down to the deputy.</summary>
        public static GunslingerClass Resolve(GunslingerClass wanted, in Unlocks u)
        {
            // A locked, retired or unknown wanted class falls back to the deputy.
            return Unlocked(wanted, u) ? wanted : GunslingerClass.Deputy;
        }

        /// <summary>The armory's step order: README's five classes.</summary>
        public static readonly GunslingerClass[] Playable = new[]
        {
            GunslingerClass.Deputy, GunslingerClass.Shotgunner, GunslingerClass.Sharpshooter,
            GunslingerClass.Dynamiter, GunslingerClass.Doc,
        };
    }
}
