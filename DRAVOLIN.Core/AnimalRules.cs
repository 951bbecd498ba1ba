/*
 * Holds the hunting rules as plain functions: they turn an art name into an animal kind and give
 * each kind its class, loot, health and name key. From numbers passed in, they decide reach, hold
 * time, carcass lifetime, sinking and respawn. Timing methods take absolute times in seconds and
 * treat a negative death or due time as no carcass or no pending respawn. MessageKey picks the
 * text to show after a loot attempt from what it yielded, with empty loot meaning somebody else
 * took the carcass first.
 */
using System;

namespace DRAVOLIN.Core
{
    /// <summary>
    /// Food and dollars one carcass yields; the all-zero value marks a kind with nothing to take.
    /// </summary>
    public readonly struct AnimalLoot
    {
        public readonly int Food;
        public readonly int Dollars;

        public AnimalLoot(int food, int dollars)
        {
            Food = food;
            Dollars = dollars;
        }

        public bool Any
        {
            get { return Food > 0 || Dollars > 0; }
        }
    }

    /// <summary>No engine API: the rules behind hunting.</summary>
    public static class AnimalRules
    {
        /// <summary>How long to hold the key on a carcass (seconds).</summary>
        public const float HoldSeconds = 1.5f;

        /// <summary>Arm's length.</summary>
        public const float LootReach = 2.6f;

        /// <summary>The server measures from the man's own position, which may be that much behind the shot.</summary>
        public const float ServerReachSlack = 1.5f;

        /// <summary>Slack on the hold time, for frames lost between client and server.</summary>
        public const float HoldTolerance = 0.3f;

        /// <summary>How long a carcass stays (seconds).</summary>
        public const float CarcassSeconds = 120f;

        /// <summary>The last seconds of the carcass's time, spent sinking into the ground.</summary>
        public const float SinkSeconds = 4f;

        public const float RespawnSeconds = 300f;

        /// <summary>Only where nobody stands.</summary>
        public const float RespawnClearRadius = 45f;

        public const string HintLoot = "Hold {0}: take the carcass ({1})";
        public const string MsgLootedFood = "Carcass taken ({0}): +{1} food for the team";
        public const string MsgLootedBoth = "Carcass taken ({0}): +{1} food and ${2} for the pelt";
        public const string MsgTooLate = "Somebody was quicker – the carcass is gone";

        /// <summary>
        /// Anything not listed, such as Cow, Horse or Chicken, falls to Domestic.
        /// </summary>
        public static AnimalClass ClassOf(AnimalKind kind)
        {
            switch (kind)
            {
                case AnimalKind.Deer:
                case AnimalKind.Stag:
                case AnimalKind.Wolf:
                case AnimalKind.Fox:
                case AnimalKind.Rabbit:
                    return AnimalClass.Wild;

                case AnimalKind.Grizzly:
                    return AnimalClass.Bear;

                case AnimalKind.Cat:
                case AnimalKind.Rat:
                    return AnimalClass.Vermin;

                default:
                    return AnimalClass.Domestic;
            }
        }

        /// <summary>
        /// Only the wild kinds and Grizzly pay dollars; Cat, Rat and any unlisted kind yield
        /// nothing, which MessageKey turns into the too-late message.
        /// </summary>
        public static AnimalLoot LootOf(AnimalKind kind)
        {
            switch (kind)
            {
                case AnimalKind.Deer:    return new AnimalLoot(25, 10);
                case AnimalKind.Stag:    return new AnimalLoot(30, 15);
                case AnimalKind.Wolf:    return new AnimalLoot(10, 15);
                case AnimalKind.Fox:     return new AnimalLoot(5, 10);
                case AnimalKind.Rabbit:  return new AnimalLoot(5, 2);
                case AnimalKind.Cow:     return new AnimalLoot(40, 0);
                case AnimalKind.Bull:    return new AnimalLoot(45, 0);
                case AnimalKind.Pig:     return new AnimalLoot(20, 0);
                case AnimalKind.Goat:    return new AnimalLoot(15, 0);
                case AnimalKind.Sheep:   return new AnimalLoot(15, 0);
                case AnimalKind.Chicken: return new AnimalLoot(5, 0);
                case AnimalKind.Horse:   return new AnimalLoot(35, 0);
                case AnimalKind.Donkey:  return new AnimalLoot(25, 0);
                case AnimalKind.Grizzly: return new AnimalLoot(40, 40);
                default:                 return new AnimalLoot(0, 0);
            }
        }

        /// <summary>
        /// Hit points per kind; an unlisted kind gets 50.
        /// </summary>
        public static int Health(AnimalKind kind)
        {
            switch (kind)
            {
                case AnimalKind.Rabbit:
                case AnimalKind.Chicken:
                case AnimalKind.Cat:
                case AnimalKind.Rat: return 15;
                case AnimalKind.Fox: return 30;
                case AnimalKind.Wolf:
                case AnimalKind.Goat:
                case AnimalKind.Sheep: return 50;
                case AnimalKind.Deer: return 60;
                case AnimalKind.Pig: return 70;
                case AnimalKind.Stag: return 80;
                case AnimalKind.Donkey: return 100;
                case AnimalKind.Cow:
                case AnimalKind.Horse: return 120;
                case AnimalKind.Bull: return 160;
                case AnimalKind.Grizzly: return 250;
                default: return 50;
            }
        }

        /// <param name="art">Art name, optionally prefixed with Q_.</param>
        public static AnimalKind KindOfArt(string art)
        {
            // A null name reads as empty, and a leading Q_ is cut off before matching, so Q_Deer
            // and Deer both give Deer.
            string a = (art ?? "").StartsWith("Q_", StringComparison.Ordinal) ? art.Substring(2) : art ?? "";

            // Any name starting with Horse matches, for example HorseBrown, before the exact
            // matches below are tried.
            if (a.StartsWith("Horse", StringComparison.Ordinal)) return AnimalKind.Horse;

            switch (a)
            {
                case "Deer": return AnimalKind.Deer;
                case "Stag": return AnimalKind.Stag;
                case "Wolf": return AnimalKind.Wolf;
                case "Fox": return AnimalKind.Fox;
                case "Rabbit": return AnimalKind.Rabbit;
                case "Cow":
                case "Longhorn": return AnimalKind.Cow;
                case "Bull": return AnimalKind.Bull;
                case "Pig": return AnimalKind.Pig;
                case "Goat": return AnimalKind.Goat;
                case "Sheep": return AnimalKind.Sheep;
                case "Chicken": return AnimalKind.Chicken;
                case "Donkey": return AnimalKind.Donkey;
                case "Bear":
                case "Grizzly": return AnimalKind.Grizzly;
                case "Cat":
                case "BarnCat": return AnimalKind.Cat;
            }

            // Every unmatched name, including an empty one, becomes a Rat.
            return AnimalKind.Rat;
        }

        /// <summary>Localization key of the animal's name.</summary>
        public static string NameKey(AnimalKind kind)
        {
            switch (kind)
            {
                case AnimalKind.Deer: return "Deer";
                case AnimalKind.Stag: return "Stag";
                case AnimalKind.Wolf: return "Wolf";
                case AnimalKind.Fox: return "Fox";
                case AnimalKind.Rabbit: return "Rabbit";
                case AnimalKind.Cow: return "Cow";
                case AnimalKind.Bull: return "Bull";
                case AnimalKind.Pig: return "Pig";
                case AnimalKind.Goat: return "Goat";
                case AnimalKind.Sheep: return "Sheep";
                case AnimalKind.Chicken: return "Chicken";
                case AnimalKind.Horse: return "Horse";
                case AnimalKind.Donkey: return "Donkey";
                case AnimalKind.Grizzly: return "Grizzly";
                case AnimalKind.Cat: return "Barn cat";
                default: return "Rat";
            }
        }

        /// <summary>
        /// Negative slack is ignored; with the server slack of 1.5 the reach grows to 4.1, compared
        /// squared against 16.81.
        /// </summary>
        public static bool InReach(float dx, float dz, float slack = 0f)
        {
            float r = LootReach + Math.Max(0f, slack);
            return dx * dx + dz * dz <= r * r;
        }

        public static bool HoldAccepted(float heldSeconds)
        {
            // Accepts 1.2 seconds of holding: 1.5 minus the 0.3 tolerance.
            return heldSeconds >= HoldSeconds - HoldTolerance;
        }

        public static bool CarcassGone(float now, float diedAt)
        {
            // A negative death time means the animal is alive, so it never counts as gone.
            return diedAt >= 0f && (now - diedAt) >= CarcassSeconds;
        }

        /// <returns>0..1, the carcass sinking into the ground</returns>
        public static float Sink01(float sinceDeath)
        {
            // Sinking starts 116 seconds after death; at 118 the result is (118 - 116) / 4 = 0.5,
            // and it stays at 1 from 120 on.
            float since = CarcassSeconds - SinkSeconds;
            return sinceDeath <= since ? 0f : Math.Min(1f, (sinceDeath - since) / SinkSeconds);
        }

        public static float RespawnDue(float diedAt)
        {
            // Five minutes after death, on the same clock as diedAt.
            return diedAt + RespawnSeconds;
        }

        /// <param name="nearestPlayer">distance to the nearest player</param>
        public static bool CanRespawn(float now, float due, float nearestPlayer)
        {
            // Needs a non-negative due time, that time reached, and no player within 45 units.
            return due >= 0f && now >= due && nearestPlayer >= RespawnClearRadius;
        }

        public static string MessageKey(AnimalLoot loot)
        {
            if (!loot.Any)
            {
                return MsgTooLate;
            }

            // Food-only loot and loot with dollars use different messages; the dollar message has
            // a third placeholder for the pelt money.
            return loot.Dollars <= 0 ? MsgLootedFood : MsgLootedBoth;
        }
    }
}
