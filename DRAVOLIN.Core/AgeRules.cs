namespace DRAVOLIN.Core
{
    // The age advance: paid in silver.
    public static class AgeRules
    {
        // Both named victories are retired; these read zero.
        public const int RailwayByItselfSeconds = 0;
        public const int HighNoonDistricts = 0;

        public static string AgeName(Era e)
        {
            switch (e)
            {
                case Era.Wood: return "Era of the Rail";
                case Era.Camp: return "Frontier";
                // Every era past Camp, Stone included, shows as High Noon.
                default: return "High Noon";
            }
        }

        // Shown when the railway reaches us.
        public const string MsgRailway = "The railway has reached us – the Era of the Rail is open";

        // Silver only.  The longer overload keeps its signature and ignores
        // everything but the era and the treasury.
        public static AgeBlock CanAdvance(Era current, Treasury treasury)
        {
            // The final era is checked before the price, so it never reports NoResources.
            if (EraRules.IsFinal(current)) return AgeBlock.Final;
            if (!EraRules.CanUpgrade(current, treasury)) return AgeBlock.NoResources;
            return AgeBlock.Ok;
        }
        public static AgeBlock CanAdvance(Era current, Treasury treasury,
            bool railway, bool telegraph, int districts, int matchSeconds)
        {
            // The extra arguments are accepted and dropped, so both overloads always give the same
            // answer.
            return CanAdvance(current, treasury);
        }

        // Caller does the formatting (this is pure).
        public static string MessageKey(AgeBlock b)
        {
            switch (b)
            {
                case AgeBlock.Final: return "Final stage reached";
                case AgeBlock.NoResources: return "Not enough silver";
                default: return "";
            }
        }

        // "paid in silver" names the age's one price.
        public static string NeedsKey(Era current)
        {
            // The final era has no price text.
            return EraRules.IsFinal(current) ? "" : "paid in silver";
        }
    }
}
