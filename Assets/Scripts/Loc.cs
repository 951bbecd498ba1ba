using DRAVOLIN.Core;

namespace DRAVOLIN {

    /// <summary>
    /// English→Czech, one place. The match, the AI, and the posters all speak English in code —
    /// journal lines, names, messages, descriptions — and this is routed through at display time,
    /// which is what makes every existing thing translate at once.
    /// </summary>
    public static class Loc {
        private static LocTable _cs;

        private static bool? _czech;
        /// <summary>
        /// On by default on Czech-locale machines on first launch. The explicit kk.lang.cs
        /// key always wins — someone who picked English stays on it.
        /// </summary>
        public static bool Czech {
            get {
                // A stored key always wins; the system language only supplies the default when the
                // key was never written. The result is cached, so later PlayerPrefs edits made
                // elsewhere are not seen.
                if (_czech == null) _czech = UnityEngine.PlayerPrefs.GetInt("kk.lang.cs",
                    UnityEngine.Application.systemLanguage == UnityEngine.SystemLanguage.Czech ? 1 : 0) == 1;
                return _czech.Value;
            }
            // Writing the key here means the system language stops mattering from then on.
            set { _czech = value; UnityEngine.PlayerPrefs.SetInt("kk.lang.cs", value ? 1 : 0); }
        }

        private static LocTable Table {
            get {
                if (_cs == null) {
                    // Loaded on the first Czech lookup only. A missing asset parses as empty text,
                    // and that table stays cached for the session.
                    var asset = UnityEngine.Resources.Load<UnityEngine.TextAsset>("Localization/cs");
                    _cs = LocTable.Parse(asset != null ? asset.text : System.String.Empty);
                }
                return _cs;
            }
        }

        /// <summary>Translate a known English string; it comes back unchanged in English.</summary>
        public static string T(string english) => Czech ? Table.Translate(english) : english;

        /// <summary>
        /// Translate a known format template AND substitute its arguments in one step. Prefer this over
        /// calling Loc.T(template) followed by string.Format(template, ...) separately.
        /// </summary>
        public static string F(string englishFormat, params object[] args) =>
            Czech ? Table.Format(englishFormat, args) : string.Format(englishFormat, args);

        public static string TeamName(Team team) {
            switch (team) {
                case Team.Blue: return T("Outfit");
                case Team.Red: return T("Lawmen");
                default: return team.ToString();
            }
        }

        /// <summary>The short word for a side.</summary>
        public static string TeamShort(Team team) {
            switch (team) {
                // In English the short form is the plain word, not a lookup of the "(short)" key.
                case Team.Blue: return Czech ? T("Outfit (short)") : "Outfit";
                case Team.Red: return Czech ? T("Lawmen (short)") : "Lawmen";
                default: return team.ToString();
            }
        }

        public static string MarshalName(Team team) {
            switch (team) {
                // Marshal names skip T, so they read the same in both languages.
                case Team.Blue: return "Rosa \"Iron\" Delgado";
                case Team.Red: return "Elias Crane";
                default: return "";
            }
        }
    }
}
