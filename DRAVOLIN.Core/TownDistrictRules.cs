using System;

namespace DRAVOLIN.Core
{
    /// <summary>The six districts of the town, town hall included, and what holding each is worth.</summary>
    public static class TownDistrictRules
    {
        /// <summary>
        /// Must cover every DistrictId value, since TownControl sizes its array by this and indexes
        /// it by the id.
        /// </summary>
        public const int Count = 6;

        /// <summary>Walk this close of a district's centre and you are inside it.</summary>
        public const float Radius = 5f;

        /// <summary>Whoever holds this many of the six, and the town hall among them, rules the town.</summary>
        public const int RuleNeeds = 4;

        /// <summary>The saloon takes this many seconds off a respawn.</summary>
        public const float SaloonRespawnBonus = 3f;

        /// <summary>The silver the bank pays out each income tick.</summary>
        public const int BankSilverPerTick = 6;

        public const float IncomeSeconds = 6f;

        /// <summary>The general store restocks what gunmen carry in the field.</summary>
        public const float StoreRestockSeconds = 90f;

        /// <summary>How far the church tower sees.</summary>
        public const float ChurchSightRadius = 110f;

        public const float SheriffArrestRadius = 25f;

        /// <summary>The sheriff's office keeps a beaten gunman a while longer.</summary>
        public const float SheriffArrestSeconds = 5f;

        /// <summary>
        /// Unknown ids fall back to a generic label rather than throwing.
        /// </summary>
        public static string Name(DistrictId d)
        {
            switch (d)
            {
                case DistrictId.TownHall:
                    return "Town hall";
                case DistrictId.Saloon:
                    return "Saloon";
                case DistrictId.Bank:
                    return "Bank";
                case DistrictId.Store:
                    return "General store";
                case DistrictId.Church:
                    return "Church";
                case DistrictId.Sheriff:
                    return "Sheriff's office";
                default:
                    return "District";
            }
        }

        /// <summary>The name on the plate in front of the building.</summary>
        public static string ShortName(DistrictId d)
        {
            switch (d)
            {
                case DistrictId.Sheriff:
                    return "Sheriff";
                case DistrictId.Store:
                    return "Store";
                default:
                    return Name(d);
            }
        }

        /// <summary>
        /// Unknown ids get an empty string.
        /// </summary>
        public static string Bonus(DistrictId d)
        {
            switch (d)
            {
                case DistrictId.TownHall:
                    return "Rule over the town: hold it with 4 of 6 districts";
                case DistrictId.Saloon:
                    return "Faster respawn";
                case DistrictId.Bank:
                    return "Silver every few seconds";
                case DistrictId.Store:
                    return "Restocks medkit and dynamite";
                case DistrictId.Church:
                    return "The tower watches over the town";
                case DistrictId.Sheriff:
                    return "Enemies who fall here respawn later";
                default:
                    return "";
            }
        }

        /// <summary>What the districts change about when a downed gunman gets up.</summary>
        public static float RespawnSeconds(float baseSeconds, bool ownsSaloon, bool arrested)
        {
            // The saloon never brings a respawn below 3 s and leaves one of 3 s or less as it is:
            // 5 s becomes 3, 10 s becomes 7.
            float s = baseSeconds;
            if (ownsSaloon && s > 3f)
            {
                s = Math.Max(3f, s - SaloonRespawnBonus);
            }
            // The arrest is added after the saloon floor, so 10 s with both becomes 7 + 5 = 12 s.
            if (arrested)
            {
                s += SheriffArrestSeconds;
            }
            return s;
        }

        /// <summary>A gunman who falls near the sheriff's office held by the enemy stays down longer.</summary>
        public static bool Arrested(Team victim, Team sheriffOwner, float distance)
        {
            // No arrest at a neutral office, for a victim with no team, or for the office's own
            // team.
            if (sheriffOwner == Team.None || victim == Team.None || victim == sheriffOwner)
            {
                return false;
            }
            // The edge counts: a gunman exactly 25 away is still arrested.
            return distance <= SheriffArrestRadius;
        }

        public const string MsgArrested = "Arrested at the sheriff's office: +{0} s to respawn";

        public const string MsgRestocked = "General store: medkit and dynamite restocked";

        /// <summary>
        /// Format strings with the taking team in {0}. Unknown ids get a generic line.
        /// </summary>
        public static string TakenKey(DistrictId d)
        {
            switch (d)
            {
                case DistrictId.TownHall:
                    return "{0} took the town hall";
                case DistrictId.Saloon:
                    return "{0} took the saloon";
                case DistrictId.Bank:
                    return "{0} took the bank";
                case DistrictId.Store:
                    return "{0} took the general store";
                case DistrictId.Church:
                    return "{0} took the church";
                case DistrictId.Sheriff:
                    return "{0} took the sheriff's office";
                default:
                    return "{0} took a district";
            }
        }
    }
}
