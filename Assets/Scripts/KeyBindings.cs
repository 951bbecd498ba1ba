using System;
using DRAVOLIN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using InputKey = UnityEngine.InputSystem.Key;

namespace DRAVOLIN
{
    /// <summary>
    /// Rebindable keys for the common gameplay actions. Client-local: no synchronising, no
    /// server round trip. Stored as Input System Key names in PlayerPrefs. The actual binding
    /// table and stored-name validation live in <see cref="KeyMap"/>.
    /// </summary>
    public static class KeyBindings
    {
        const string PrefPrefix = "kk.key.";
        static KeyMap _map;

        /// <summary>Raised when any binding changes.</summary>
        public static event Action Changed;

        /// <summary>
        /// The static-reset teardown. Drops the cached table so the next read re-runs Load() -
        /// the Changed wiring and the PlayerPrefs-backed map must not survive a re-entered Play mode.
        /// </summary>
        internal static void ResetStatics()
        {
            _map = null;
            Changed = null;
        }

        /// <summary>
        /// The table loads lazily on the first read, so PlayerPrefs is not touched until a binding
        /// is asked for, and it reloads after ResetStatics.
        /// </summary>
        static KeyMap Map { get { if (_map == null) Load(); return _map; } }

        /// <summary>
        /// The pref name uses the GameKey member name, so renaming a member orphans its stored key
        /// and that action falls back to its default. The cast assumes actions are numbered 0 to
        /// ActionCount - 1.
        /// </summary>
        static string PrefKey(int action) => PrefPrefix + ((GameKey)action).ToString();

        static void Load()
        {
            _map = new KeyMap();
            for (int a = 0; a < KeyMap.ActionCount; a++)
            {
                string name = PlayerPrefs.GetString(PrefKey(a), "");
                if (name.Length == 0) continue;                    // nothing stored -> default
                int code = KeyMap.FromEnumName(name);
                if (KeyMap.IsBindable(code)) _map.Set(a, code);    // a tampered pref is ignored -> default
            }
        }

        /// <summary>
        /// Every action is written, defaults included, so once any key is rebound a later change to
        /// a default no longer reaches this player.
        /// </summary>
        static void SaveAll()
        {
            for (int a = 0; a < KeyMap.ActionCount; a++)
                PlayerPrefs.SetString(PrefKey(a), KeyMap.EnumName(_map.Get(a)));
        }

        /// <summary>
        /// The Conditional attribute strips every call outside the editor, so player builds skip
        /// the enum walk entirely.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        static void CheckTables()
        {
            // Both lists are hand-curated and must stay in step, and our codes are the Input
            // System's enum values - compare that against what the build actually has.
            if (Enum.GetValues(typeof(GameKey)).Length != KeyMap.ActionCount)
                Debug.LogError("KeyBindings: GameKey and KeyMap.ActionCount differ.");
            // This returns at the first mismatch, so one shifted enum yields a single error
            // instead of a cascade.
            for (int k = 1; k <= 110; k++)
                if (!Enum.TryParse(KeyMap.EnumName(k), out InputKey enumKey) || (int)enumKey != k)
                { Debug.LogError($"KeyBindings: KeyMap code {k} ({KeyMap.EnumName(k)}) does not match the Input System Key enum."); return; }
        }

        /// <summary>The current binding for an action.</summary>
        public static InputKey Get(GameKey k) => (InputKey)Map.Get((int)k);
        /// <summary>The out-of-the-box binding for an action.</summary>
        public static InputKey Default(GameKey k) => (InputKey)KeyMap.Default((int)k);

        /// <summary>True when a key can sit in a gameplay binding.</summary>
        public static bool CanBind(InputKey key) => KeyMap.IsBindable((int)key);

        /// <summary>True when every binding is the out-of-the-box one.</summary>
        public static bool AllDefault => Map.IsDefault;

        public static void Set(GameKey k, InputKey key)
        {
            // When the map refuses the key, nothing is saved and Changed does not fire.
            if (!Map.Set((int)k, (int)key)) return;
            SaveAll();
            Changed?.Invoke();
        }

        public static void ResetDefaults()
        {
            Map.ResetDefaults();
            // Deleting the prefs instead of writing the defaults leaves every slot unstored, so
            // later changes to the defaults apply again. Changed fires even when nothing differed.
            for (int a = 0; a < KeyMap.ActionCount; a++) PlayerPrefs.DeleteKey(PrefKey(a));
            Changed?.Invoke();
        }

        static KeyControl Control(InputKey key)
        {
            var kb = Keyboard.current;
            // With no keyboard present the action reads as not pressed instead of throwing.
            if (kb == null) return null;
            int i = (int)key;
            // Code 0 is Key.None, and codes past the keyboard's key count have no control, so both
            // give null.
            return (i > 0 && i <= kb.allKeys.Count) ? kb[key] : null;
        }

        public static bool Pressed(GameKey k) { var c = Control(Get(k)); return c != null && c.wasPressedThisFrame; }
        public static bool Held(GameKey k)    { var c = Control(Get(k)); return c != null && c.isPressed; }
        public static bool Released(GameKey k){ var c = Control(Get(k)); return c != null && c.wasReleasedThisFrame; }

        /// <summary>The short label of whatever key sits in an action's slot.</summary>
        public static string Label(GameKey k)
        {
            string english = KeyLabel(Get(k));
            // Multi-character labels are catalog entries and get translated; a single glyph such
            // as "Q" is shown as it is.
            return english.Length >= 2 ? Loc.T(english) : english;
        }
        /// <summary>The short label of a key, for the settings panel: letters keep the active
        /// layout's own glyph (a French AZERTY "Q" reads "A"), everything else the common name.</summary>
        public static string KeyLabel(InputKey key)
        {
            int c = (int)key;
            if (c >= (int)InputKey.A && c <= (int)InputKey.Z)
            {
                // Control is null when there is no keyboard, and the letter path then falls
                // through to the fixed label.
                var ctrl = Control(key);
                string disp = ctrl?.displayName;
                // Only a single letter is taken from the layout; an empty or longer display name
                // uses the table label instead.
                if (!string.IsNullOrEmpty(disp) && disp.Length == 1 && char.IsLetter(disp[0]))
                    return disp.ToUpperInvariant();
            }
            return KeyMap.Label(c);
        }

        public static string ActionName(GameKey k) => k switch
        {
            GameKey.Forward => "Move forward",
            GameKey.Back => "Move back",
            GameKey.Left => "Move left",
            GameKey.Right => "Move right",
            GameKey.Jump => "Jump",
            GameKey.Sprint => "Sprint",
            GameKey.Reload => "Reload",
            GameKey.Spot => "Spot enemy (also the middle mouse button)",
            GameKey.Medkit => "Medkit",
            GameKey.Dynamite => "Dynamite",
            GameKey.Climb => "Use: climb the tower, horse, reins, revive / stamp out the fuse",
            GameKey.Posse => "Escort: with me, boys! / hold – dismiss",
            GameKey.PosseFire => "Escort: fire there",
            GameKey.Scoreboard => "Scoreboard",
            GameKey.Request => "Ask the marshal for ammo",
            GameKey.Lasso => "Lasso (Rider)",
            GameKey.Campfire => "Campfire (squad leader)",
            GameKey.LastStand => "Hold: blow yourself up (Dynamiter)",
            GameKey.Crouch => "Crouch (hold)",
            GameKey.LeanLeft => "Lean left (hold)",
            GameKey.LeanRight => "Lean right (hold)",
            GameKey.ClassSwitch => "Next class (in the settlement or at a camp)",
            GameKey.Map => "Big map on / off",
            _ => k.ToString(),
        };
    }
}
