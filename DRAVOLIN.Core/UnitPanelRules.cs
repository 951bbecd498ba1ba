/*
 * Sorts a selection into unit kinds for the panel and supplies the panel's text and display
 * decisions. Count tallies units by their position in Order and returns the kinds that have units
 * in that same order. Main picks the largest of those tallies, while SlotOf and SettlerSlot map
 * gunman kinds and peasant jobs onto these slots. The other helpers choose between single tiles
 * and groups, pick health bar bands and visibility, give display names, and tell whether two
 * slot-key presses make a double press.
 */
using System;
using System.Collections.Generic;

namespace DRAVOLIN.Core
{
    /// <summary>The unit panel: tiles, groups and health bars for the selection.</summary>
    public static class UnitPanelRules
    {
        /// <summary>Up to this many selected, every man gets his own tile; above it, kinds.</summary>
        public const int MaxSingleTiles = 16;

        /// <summary>Two presses of the same slot key this close together look at the group.</summary>
        public const float DoubleSeconds = 0.35f;

        public const int SlotCount = 9;

        public const string MsgSelection = "SELECTION · {0}";

        public const string MsgExpedition = "EXPEDITION · population {0} / {1}";

        public const string MsgHelpSingles =
            "Click: only this one · Ctrl+click: all of this kind · Shift+click: drop · Double-click: look at it";

        public const string MsgHelpGroups = "Click: keep this kind · Shift+click: drop this kind";

        public const string MsgHelpOverview = "Click: select all of this kind · Double-click: look at them";

        public const string MsgIdleBadge = "{0} idle – click selects them";

        public const string MsgGroupEmpty = "Group {0}: empty – Ctrl+{0} stores the selection";

        public const string MsgGroupTip = "Group {0}: {1} – press {0} (twice: look at it)";

        public static List<(UnitSlot Slot, int Count)> Count(IEnumerable<UnitSlot> units)
        {
            // Keeps one counter per Order entry; slots missing from Order (Rank -1) are dropped,
            // and an empty selection gives an empty list.
            var n = new int[Order.Length];
            foreach (UnitSlot s in units)
            {
                int r = Rank(s);
                if (r >= 0)
                {
                    n[r]++;
                }
            }
            var groups = new List<(UnitSlot Slot, int Count)>();
            for (int i = 0; i < Order.Length; i++)
            {
                if (n[i] > 0)
                {
                    // Groups come out in Order's order, not in the order the units arrived: two
                    // riflemen and then one cannon give Cannon 1, then Rifleman 2.
                    groups.Add((Order[i], n[i]));
                }
            }
            return groups;
        }

        /// <summary>The kind with the most units; on a tie the higher rank wins (field guns over pistoleros).</summary>
        public static UnitSlot? Main(IEnumerable<UnitSlot> units)
        {
            UnitSlot? best = null;
            int bestN = 0;
            // Count lists kinds from the earliest in Order, and only a strictly larger count
            // replaces the best, so on a tie the kind earlier in Order stays. An empty selection
            // returns null.
            foreach ((UnitSlot Slot, int n) in Count(units))
            {
                if (n > bestN)
                {
                    best = Slot;
                    bestN = n;
                }
            }
            return best;
        }

        /// <summary>Workers and miners both count as settlers.</summary>
        public static bool IsSettler(UnitSlot s)
        {
            if (s != UnitSlot.Settler)
            {
                return s == UnitSlot.Miner;
            }
            return true;
        }

        /// <summary>Every peasant job shows under the Workers tile.</summary>
        public static UnitSlot SettlerSlot(PeasantJob job)
        {
            // The job is not read; every job maps to Settler.
            return UnitSlot.Settler;
        }

        /// <summary>The tile a gunman shows under.</summary>
        public static UnitSlot SlotOf(GunmanKind kind)
        {
            if (kind == GunmanKind.RifleDeputy)
            {
                return UnitSlot.Rifleman;
            }
            if (kind == GunmanKind.ShotgunMexican)
            {
                return UnitSlot.Shotgunner;
            }
            // Any gunman kind other than the two named above shows as Pistolero.
            return UnitSlot.Pistolero;
        }

        /// <summary>Warfare first, the trade behind it.</summary>
        public static readonly UnitSlot[] Order =
        {
            UnitSlot.Cannon, UnitSlot.Gatling, UnitSlot.Pistolero, UnitSlot.Rifleman,
            UnitSlot.Shotgunner, UnitSlot.Doctor, UnitSlot.Settler, UnitSlot.Miner, UnitSlot.Caravan,
        };

        public static int Rank(UnitSlot s)
        {
            // Returns -1 for a slot not in Order, which Count uses to skip it.
            return Array.IndexOf(Order, s);
        }

        public static bool ShowSingles(int selected)
        {
            // With 16 selected each still gets a single tile; at 17 the panel switches to grouped
            // tiles.
            return selected <= MaxSingleTiles;
        }

        /// <summary>Bar band from the hit points: 2 above 60%, 1 above 30%, else 0.</summary>
        public static int HealthBand(int health, int max)
        {
            if (max <= 0)
            {
                // With no valid maximum, the bar falls in the top band.
                return 2;
            }
            float fraction = health / (float)max;
            // Both bounds are exclusive: 61/100 gives 2, 60/100 gives 1, 31/100 gives 1 and 30/100
            // gives 0; zero or negative health gives 0.
            return fraction > 0.6f ? 2 : fraction > 0.3f ? 1 : 0;
        }

        public static string NameOf(UnitSlot s)
        {
            switch (s)
            {
                case UnitSlot.Settler:
                    return "Workers";
                case UnitSlot.Miner:
                    return "Miners";
                case UnitSlot.Doctor:
                    return "Doctors";
                case UnitSlot.Shotgunner:
                    return "Shotgunners";
                case UnitSlot.Rifleman:
                    return "Riflemen";
                case UnitSlot.Caravan:
                    return "Caravan";
                case UnitSlot.Cannon:
                    return "Field guns";
                case UnitSlot.Gatling:
                    return "Gatling gun";
                // Pistolero and any slot not listed above fall to this default name.
                default:
                    return "Pistoleros";
            }
        }

        public static string SingularOf(UnitSlot s)
        {
            switch (s)
            {
                case UnitSlot.Settler:
                    return "Worker";
                case UnitSlot.Miner:
                    return "Miner";
                case UnitSlot.Doctor:
                    return "Doctor";
                case UnitSlot.Shotgunner:
                    return "Shotgunner";
                case UnitSlot.Rifleman:
                    return "Rifleman";
                case UnitSlot.Caravan:
                    return "Caravan";
                case UnitSlot.Cannon:
                    return "Field gun";
                case UnitSlot.Gatling:
                    return "Gatling gun";
                // As in NameOf, Pistolero and any unlisted slot fall to the default.
                default:
                    return "Pistolero";
            }
        }

        /// <summary>The bar shows when selected, hurt, under construction or while Alt is held.</summary>
        public static bool ShowBar(bool selected, bool hurt, bool underConstruction, bool altHeld)
        {
            return selected || hurt || underConstruction || altHeld;
        }

        public static bool IsDouble(int lastKey, float lastAt, int key, float now)
        {
            // Needs the same key within 0.35 s: a last press at 10.0 and now at 10.3 is a double,
            // 10.4 is not, and a clock that has gone backwards never counts.
            return key == lastKey && now - lastAt >= 0f && now - lastAt <= DoubleSeconds;
        }
    }
}
