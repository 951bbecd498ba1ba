namespace DRAVOLIN.Core
{
    /// <summary>
    /// The player's keyboard binding table: action → key (v1.21 §1). Engine-free — the client decides WHEN a key reads as
    /// pressed, this decides WHICH key an action means. Values ARE the engine's KeyCode numbers, so the same file on a
    /// dedicated server means the same keys (§1.1). Clash-free by construction: assigning a taken key swaps the two.
    /// </summary>
    public sealed class KeyMap
    {
        // KeyCode values. None = 0 is "unset".
        public const int None = 0;
        /// <summary>
        /// These values must match the index layout in BuildNames: Space–Equals 1–14, A–Z 15–40,
        /// Digit1–Digit9 41–49, Digit0 50, LeftShift onwards 51–83, Numpad0–9 84–93, F1–F12 94–105,
        /// OEM1–5 106–110.
        /// </summary>
        public const int Space = 1, Tab = 3, Backquote = 4;
        public const int A = 15, B = 16, C = 17, D = 18, E = 19, F = 20, G = 21, H = 22, K = 25, M = 27, Q = 31, R = 32, S = 33,
                         T = 34, V = 36, W = 37, Z = 40;
        public const int LeftCtrl = 55;
        public const int Digit1 = 41, Digit2 = 42, Digit3 = 43, Digit4 = 44, Digit5 = 45;
        public const int LeftShift = 51;
        public const int LeftMeta = 57, RightMeta = 58, ContextMenu = 59, Escape = 60, PrintScreen = 74;
        public const int F1 = 94, F8 = 101, F9 = 102;
        /// <summary>
        /// The Names and Labels tables hold MaxKey + 1 entries, so index MaxKey is the last valid
        /// key.
        /// </summary>
        public const int MaxKey = 110;      // OEM5, the highest bindable key (§1.1).

        /// <summary>Rebindable actions (§1.2). Esc, F1 and F8/F9 stay fixed.</summary>
        public const int ActionCount = 23;

        readonly int[] _keys;

        /// <summary>
        /// Every action starts on its default, so no action is unbound after construction.
        /// </summary>
        public KeyMap() { _keys = new int[ActionCount]; ResetDefaults(); }

        /// <summary>
        /// An out-of-range action gives None instead of throwing.
        /// </summary>
        public static int Default(int action) => action is < 0 or >= ActionCount ? None : Defaults[action];

        // Bindable: a real key that is not reserved.
        public static bool IsBindable(int key) => key is > 0 and <= MaxKey && System.Array.IndexOf(Reserved, key) < 0;

        public int Get(int action) => action is < 0 or >= ActionCount ? None : _keys[action];

        /// <summary>The action bound to this key, or -1.</summary>
        public int ActionOf(int key)
        {
            // Defaults are distinct and Set only swaps, so at most one action holds any key.
            for (var a = 0; a < ActionCount; a++) if (_keys[a] == key) return a;
            return -1;
        }

        /// <summary>
        /// Bind an action. False if nothing changed (the action already held this key, or the key is unbindable — the
        /// capture stays open for another press). A bound key displaces the action that held it, which takes this one's key.
        /// </summary>
        public bool Set(int action, int key)
        {
            if (action is < 0 or >= ActionCount || !IsBindable(key)) return false;
            var previous = _keys[action];
            if (previous == key) return false;
            var holder = ActionOf(key);
            // Example with the defaults: action 4 holds Space and action 10 holds F. Setting
            // action 4 to F moves action 10 onto Space.
            if (holder >= 0) _keys[holder] = previous;      // the swap: nothing is ever left unbound
            _keys[action] = key;
            return true;
        }

        public void ResetDefaults()
        {
            // Defaults must list exactly ActionCount (23) keys, or this loop reads past its end.
            for (var a = 0; a < ActionCount; a++) _keys[a] = Defaults[a];
        }

        public bool IsDefault
        {
            get { for (var a = 0; a < ActionCount; a++) if (_keys[a] != Defaults[a]) return false; return true; }
        }

        /// <summary>The stable save identifier for a key — the engine's enum name — or "" for an unbindable one (§1.2).</summary>
        public static string EnumName(int key) => key is > 0 and <= MaxKey ? Names[key] : "";

        /// <summary>The key for a save identifier, or KeyMap.None.</summary>
        public static int FromEnumName(string name)
        {
            if (string.IsNullOrEmpty(name)) return None;
            // The == match is ordinal and case-sensitive, so "space" finds nothing. Every index
            // from 1 to MaxKey is filled by BuildNames.
            for (var k = 1; k <= MaxKey; k++) if (Names[k] == name) return k;
            return None;
        }

        /// <summary>The short label a key is drawn with: "F" / "Q" / "Space" / "LShift" (§1.2).</summary>
        public static string Label(int key) => key is > 0 and <= MaxKey ? Labels[key] : "?";

        // KeyCode index = engine value: punctuation, letters, digits, then modifiers/navigation, numpad, F keys, OEM keys.
        static string[] BuildNames()
        {
            var n = new string[MaxKey + 1];
            // Index 0 is named here, but EnumName never returns it because it requires key > 0.
            n[None] = "None";
            string[] names =
            {
                "Space", "Enter", "Tab", "Backquote", "Quote", "Semicolon", "Comma", "Period", "Slash", "Backslash",
                "LeftBracket", "RightBracket", "Minus", "Equals",
            };
            // Space + i fills 1–14, ending at Equals.
            for (var i = 0; i < names.Length; i++) n[Space + i] = names[i];
            for (var i = 0; i < 26; i++) n[A + i] = ((char)('A' + i)).ToString();
            for (var i = 0; i < 9; i++) n[Digit1 + i] = "Digit" + (i + 1);
            // Digit0 comes after Digit9 at 50, not before Digit1.
            n[50] = "Digit0";
            string[] later =
            {
                "LeftShift", "RightShift", "LeftAlt", "RightAlt", "LeftCtrl", "RightCtrl", "LeftMeta", "RightMeta", "ContextMenu", "Escape",
                "LeftArrow", "RightArrow", "UpArrow", "DownArrow", "Backspace", "PageDown", "PageUp", "Home", "End", "Insert",
                "Delete", "CapsLock", "NumLock", "PrintScreen", "ScrollLock", "Pause", "NumpadEnter", "NumpadDivide", "NumpadMultiply", "NumpadPlus",
                "NumpadMinus", "NumpadPeriod", "NumpadEquals",
            };
            // Thirty-three names from 51 fill 51–83, which puts LeftCtrl at 55, Escape at 60 and
            // PrintScreen at 74, matching the constants.
            for (var i = 0; i < later.Length; i++) n[LeftShift + i] = later[i];
            for (var i = 0; i < 10; i++) n[84 + i] = "Numpad" + i;
            for (var i = 0; i < 12; i++) n[F1 + i] = "F" + (i + 1);
            // OEM1–OEM5 fill 106–110, ending exactly at MaxKey.
            for (var i = 0; i < 5; i++) n[106 + i] = "OEM" + (i + 1);
            return n;
        }

        // Short player-facing spellings — same order as BuildNames.
        static string[] BuildLabels()
        {
            var l = new string[MaxKey + 1];
            // Key 0 is labelled empty here, but Label returns "?" for 0 because it requires key >
            // 0.
            l[None] = "";
            string[] names =
            {
                "Space", "Enter", "Tab", "`", "'", ";", ",", ".", "/", "\\", "[", "]", "-", "=",
            };
            for (var i = 0; i < names.Length; i++) l[Space + i] = names[i];
            for (var i = 0; i < 26; i++) l[A + i] = ((char)('A' + i)).ToString();
            for (var i = 0; i < 9; i++) l[Digit1 + i] = (i + 1).ToString();
            l[50] = "0";
            string[] later =
            {
                "LShift", "RShift", "LAlt", "RAlt", "LCtrl", "RCtrl", "LWin", "RWin", "Menu", "Esc",
                "←", "→", "↑", "↓", "Bksp", "PgDn", "PgUp", "Home", "End", "Ins",
                "Del", "Caps", "NumLk", "PrtSc", "ScrLk", "Pause", "Num Enter", "Num /", "Num *", "Num +",
                "Num -", "Num .", "Num =",
            };
            for (var i = 0; i < later.Length; i++) l[LeftShift + i] = later[i];
            for (var i = 0; i < 10; i++) l[84 + i] = "Num " + i;
            for (var i = 0; i < 12; i++) l[F1 + i] = "F" + (i + 1);
            for (var i = 0; i < 5; i++) l[106 + i] = "OEM" + (i + 1);
            return l;
        }

        // Defaults (§1.2): W S A D Space Shift R Z 4 5 F V G M Tab T C B H Ctrl Q E K.
        static readonly int[] Defaults =
        {
            W, S, A, D, Space, LeftShift, R, Z, Digit4, Digit5, F, V, G, M, Tab, T, C, B, H, LeftCtrl, Q, E, K,
        };

        // Refused outright (§1.1): system keys, the fixed function keys, the first digits and the console key.
        static readonly int[] Reserved = { Escape, F1, F8, F9, Digit1, Digit2, Digit3, Backquote, LeftMeta, RightMeta, ContextMenu, PrintScreen };

        /// <summary>
        /// Both tables are built once when the type initialises, and the builders read only
        /// constants.
        /// </summary>
        static readonly string[] Names = BuildNames();
        static readonly string[] Labels = BuildLabels();
    }
}
