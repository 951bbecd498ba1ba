/*
 * Gives bots a stable name by cycling their id through a fixed list of 24 first names.
 */
namespace DRAVOLIN.Core
{
    public static class BotNames
    {
        public const string Format = "{0} (bot)";

        static readonly string[] Names = {
            "Hank", "Jed", "Clem", "Wes", "Cole", "Eli", "Amos", "Zeke", "Silas", "Abe",
            "Luke", "Rufus", "Virgil", "Otis", "Jesse", "Cyrus", "Earl", "Buck", "Walt", "Gus",
            "Jake", "Ned", "Roy", "Tex"
        };

        public static int Count
        {
            get { return Names.Length; }
        }

        /// <summary>Deterministic: the same id always gets the same name.</summary>
        public static string Of(int id)
        {
            // The C# remainder keeps the sign, so negative ids are shifted up: -1 gives index 23,
            // the last name.
            int i = id % Names.Length;
            if (i < 0)
            {
                i += Names.Length;
            }

            return Names[i];
        }
    }
}
