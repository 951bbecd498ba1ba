/*
 * Builds a settings screen at runtime with UI Toolkit, covering mouse and camera sensitivity,
 * tips, video, audio volumes and per-action key bindings. Create runs once after the first scene
 * loads and makes a persistent object with its own UIDocument. Start builds the element tree once.
 * Each row builder registers a closure in _refresh, and RefreshAll runs all of them every frame
 * while the screen is open, so labels follow the language and rows follow settings changed
 * elsewhere. The static Open, Close and Toggle only flip shared flags, and Update turns those
 * flags into visibility. Update also drives key capture, which writes the next bindable key press
 * into KeyBindings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UIElements;

namespace DRAVOLIN
{
    // The game's own options (window/graphics, sound levels and the keybindings) as a
    // full screen of its own, sorted just above How to play.
    public class SettingsScreen : MonoBehaviour
    {
        /// <summary>
        /// The single screen, set only by Create; the static calls do nothing useful while it is
        /// null.
        /// </summary>
        static SettingsScreen _instance;
        /// <summary>
        /// IsOpen stays true for the whole frame in which Close ran. For example, if Esc closes the
        /// screen in frame 100, IsOpen still reads true for the rest of frame 100 and false from
        /// frame 101.
        /// </summary>
        static int _closedFrame = -1;
        static bool _open;
        public static bool IsOpen { get { return _instance != null && (_open || _closedFrame == Time.frameCount); } }

        // Domain reload off (configured in the project) would otherwise keep a destroyed
        // screen on a static.
        public static void ResetStatics() { _instance = null; _open = false; _closedFrame = -1; }

        /// <summary>
        /// Toggle goes through Open and Close, so their guards and the save on close still apply.
        /// </summary>
        public static void Toggle() { if (_open) Close(); else Open(); }

        public static void Open()
        {
            // Open does nothing if Create bailed out (batch mode or missing panel settings). The
            // root only becomes visible on the next Update, which reads _open.
            if (_instance == null) return;
            _open = true;
        }

        // Closing ends any key capture and saves the settings.
        public static void Close()
        {
            // A second Close is a no-op, so the settings are saved once per opening.
            if (!_open) return;
            _open = false;
            _closedFrame = Time.frameCount;
            if (_instance != null) _instance.EndCapture();
            // Every way of closing saves, including Esc, the Back button and Toggle.
            GameSettings.Save();
        }

        /// <summary>
        /// Runs once after the first scene has loaded, and DontDestroyOnLoad keeps the object
        /// across later scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            // No screen in batch mode, and never a second one.
            if (_instance != null || Application.isBatchMode) return;
            PanelSettings ps = Resources.Load<PanelSettings>("UI/GamePanel");
            if (ps == null) return;
            GameObject go = new GameObject("SettingsScreen");
            DontDestroyOnLoad(go);
            UIDocument d = go.AddComponent<UIDocument>();
            d.panelSettings = ps;
            d.sortingOrder = 45f; // above How to play
            _instance = go.AddComponent<SettingsScreen>();
            // _doc is assigned right after AddComponent, so it is set by the time Start calls
            // Build.
            _instance._doc = d;
        }

        UIDocument _doc;
        VisualElement _root;
        /// <summary>
        /// Labels whose text RefreshAll rewrites every frame.
        /// </summary>
        Label _title, _hint, _editorNote, _keysNote;
        Button _back, _resetKeys;

        // Rows that follow the language, refreshed every frame while the page is open.
        readonly List<Action> _refresh = new List<Action>();

        // Key capture for the rebinding list. While set, the very next pressed key becomes
        // the binding of that row.
        bool _capturing;
        /// <summary>
        /// Meaningful only while _capturing is true.
        /// </summary>
        GameKey _captureFor;
        /// <summary>
        /// Kept so EndCapture can take focus off the clicked key button.
        /// </summary>
        Button _captureButton;

        // Frame the last capture ended on, and the reserved key the player last tried.
        int _captureEndFrame = -10;
        /// <summary>
        /// Null when no reserved key is being reported.
        /// </summary>
        string _reservedKey;
        /// <summary>
        /// Unscaled time, so the 2.5 second message also runs out while game time is paused.
        /// </summary>
        float _reservedUntil;

        /// <summary>
        /// Build runs once. Update checks _root, so it does nothing until this has run.
        /// </summary>
        void Start() { Build(); }

        // Small builders for styled elements.
        static T C<T>(T e, string cls) where T : VisualElement { foreach (string c in cls.Split(' ')) if (c.Length > 0) e.AddToClassList(c); return e; }
        static VisualElement Box(string cls) { return C(new VisualElement(), cls); }
        /// <summary>
        /// Labels ignore picking, so clicks on text reach the controls beneath.
        /// </summary>
        static Label Text(string cls, string text = "") { Label l = C(new Label(text), cls); l.pickingMode = PickingMode.Ignore; return l; }
        static Button Plank(Action click, string cls)
        {
            Button b = C(new Button(click), cls);
            // Every plank-style button gets the same wood texture.
            b.style.backgroundImage = new StyleBackground(UiTextures.WoodHover);
            return b;
        }

        /// <summary>
        /// The order of the scroll.Add calls is the order of rows on screen. Rows get their text
        /// only from their refresh closures, so all captions are empty until the first RefreshAll.
        /// </summary>
        void Build()
        {
            VisualElement doc = _doc.rootVisualElement;
            UiSounds.Attach(doc, false);
            StyleSheet ss = Resources.Load<StyleSheet>("UI/Menu");
            // Both style sheets are optional; a missing one only loses styling.
            if (ss != null) doc.styleSheets.Add(ss);
            StyleSheet settingsSs = Resources.Load<StyleSheet>("UI/Settings");
            if (settingsSs != null) doc.styleSheets.Add(settingsSs);

            // _root is the element that Update shows and hides as a whole.
            _root = Box("menu-root pause-root settings-root");
            doc.Add(_root);

            VisualElement cardWrap = Box("card-wrap settings-wrap");
            _root.Add(cardWrap);
            cardWrap.Add(Box("card-shadow"));

            VisualElement card = Box("card");
            card.style.backgroundImage = new StyleBackground(UiTextures.Paper);
            cardWrap.Add(card);
            VisualElement vignette = Box("vignette");
            vignette.pickingMode = PickingMode.Ignore;
            vignette.style.backgroundImage = new StyleBackground(UiTextures.Vignette);
            card.Add(vignette);

            VisualElement inner = Box("card-inner");
            card.Add(inner);

            _title = Text("pause-title");
            inner.Add(_title);

            // The rows scroll under the fixed heading and footer.
            ScrollView scroll = C(new ScrollView(ScrollViewMode.Vertical), "settings-scroll");
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            inner.Add(scroll);

            scroll.Add(Section("Controls"));
            // Sensitivities are snapped to steps of 0.05. For example, 1.234 / 0.05 = 24.68 rounds
            // to 25, which gives 1.25.
            scroll.Add(SliderRow("Mouse sensitivity", GameSettings.MinMouseSensitivity, GameSettings.MaxMouseSensitivity,
                                  () => GameSettings.MouseSensitivity, v => GameSettings.MouseSensitivity = Step(v, 0.05f), Times));
            scroll.Add(SliderRow("Aim sensitivity", GameSettings.MinAimSensitivity, GameSettings.MaxAimSensitivity,
                                  () => GameSettings.AimSensitivity, v => GameSettings.AimSensitivity = Step(v, 0.05f), Times));
            scroll.Add(ToggleRow("Invert mouse Y", () => GameSettings.InvertY, v => GameSettings.InvertY = v));
            scroll.Add(SliderRow("Marshal camera speed", GameSettings.MinCameraSpeed, GameSettings.MaxCameraSpeed,
                                  () => GameSettings.CameraSpeed, v => GameSettings.CameraSpeed = Step(v, 0.1f), Times));

            // The hints for a new player's first games. The button forgets which hints
            // were seen and switches them back on.
            VisualElement hintRow = ToggleRow("Tips for the first game",
                                              () => FirstGameTips.Enabled, v => FirstGameTips.Enabled = v);
            // Clears the seen tips and switches tips on in one click; the toggle beside it picks
            // up the change on the next refresh.
            Button hintsAgain = Plank(() => { FirstGameTips.ResetSeen(); FirstGameTips.Enabled = true; }, "btn settings-reset");
            hintsAgain.style.marginLeft = 12f;
            hintsAgain.style.marginTop = 0f;
            _refresh.Add(() => hintsAgain.text = Loc.T("Show the tips again"));
            hintRow.Add(hintsAgain);
            scroll.Add(hintRow);

            scroll.Add(Section("Video"));
            // Field of view is stored as whole degrees and shown with a degree sign.
            scroll.Add(SliderRow("Field of view", GameSettings.MinFieldOfView, GameSettings.MaxFieldOfView,
                                  () => GameSettings.FieldOfView, v => GameSettings.FieldOfView = Mathf.Round(v),
                                  v => Mathf.RoundToInt(v) + "°"));
            // The quality list is the project's QualitySettings.names, and GameSettings.Quality is
            // an index into it.
            scroll.Add(StepperRow("Quality", () => QualitySettings.names.Length, () => GameSettings.Quality,
                                   v => GameSettings.Quality = v, QualityName));
            scroll.Add(ToggleRow("Fullscreen", () => GameSettings.Fullscreen, v => GameSettings.Fullscreen = v));
            // GameSettings.ResolutionIndex is an index into Screen.resolutions, so its meaning
            // follows the order of that list.
            scroll.Add(StepperRow("Resolution", () => Screen.resolutions.Length, () => GameSettings.ResolutionIndex,
                                   v => GameSettings.ResolutionIndex = v, ResolutionName));
            _editorNote = Text("settings-note");
            // Whether the editor note is shown is decided once here, not per frame.
            _editorNote.style.display = Application.isEditor ? DisplayStyle.Flex : DisplayStyle.None;
            scroll.Add(_editorNote);

            scroll.Add(Section("Audio"));
            // Volumes run from 0 to 1 in steps of 0.01. For example, 0.756 is stored as 0.76 and
            // shown as "76 %".
            scroll.Add(SliderRow("Master volume", 0f, 1f,
                                  () => GameSettings.MasterVolume, v => GameSettings.MasterVolume = Step(v, 0.01f), Percent));
            scroll.Add(SliderRow("Effects", 0f, 1f,
                                  () => GameSettings.EffectsVolume, v => GameSettings.EffectsVolume = Step(v, 0.01f), Percent));
            scroll.Add(SliderRow("Music", 0f, 1f,
                                  () => GameSettings.MusicVolume, v => GameSettings.MusicVolume = Step(v, 0.01f), Percent));

            // The gunslinger's own keys, one row per bindable action.
            scroll.Add(Section("Keys"));
            // One key row per GameKey value, in the enum's declaration order.
            foreach (GameKey k in (GameKey[])Enum.GetValues(typeof(GameKey))) scroll.Add(KeyRow(k));

            VisualElement keysFoot = Box("settings-keys-foot");
            _keysNote = Text("settings-keys-note");
            keysFoot.Add(_keysNote);
            // Ending a capture first stops a row from still waiting for a key while the defaults
            // are restored.
            _resetKeys = Plank(() => { EndCapture(); KeyBindings.ResetDefaults(); }, "btn settings-reset");
            keysFoot.Add(_resetKeys);
            scroll.Add(keysFoot);

            VisualElement footer = Box("settings-footer");
            _hint = Text("settings-hint");
            footer.Add(_hint);
            _back = Plank(() => Close(), "btn btn-main settings-back");
            footer.Add(_back);
            inner.Add(footer);

            // Starts hidden; Update shows it once _open is set.
            _root.style.display = DisplayStyle.None;
        }

        VisualElement Section(string key)
        {
            VisualElement head = Box("section");
            head.Add(Box("section-rule"));
            Label text = Text("section-text");
            head.Add(text);
            head.Add(Box("section-rule"));
            // Section headings are translated and then upper-cased with invariant rules.
            _refresh.Add(() => text.text = Loc.T(key).ToUpperInvariant());
            return head;
        }

        VisualElement SliderRow(string key, float min, float max, Func<float> get, Action<float> set, Func<float, string> format)
        {
            VisualElement row = Box("row settings-row");
            Label caption = Text("label settings-label");
            // known is the last value this row wrote or saw, so the refresh can tell an outside
            // change from the row's own.
            float known = get();
            Slider slider = C(new Slider(min, max, SliderDirection.Horizontal, 0f) { value = known }, "volume-slider");
            Label value = Text("volume-value settings-value");
            // The setter may snap the value, so the label shows what get reads back. The handle
            // stays where it was dragged, because known then matches the stored value and the
            // refresh does not move it.
            slider.RegisterValueChangedCallback(e =>
            {
                set(e.newValue);
                known = get();
                value.text = format(known);
            });
            row.Add(caption);
            row.Add(slider);
            row.Add(value);
            _refresh.Add(() =>
            {
                caption.text = Loc.T(key);
                // The row follows the setting when it was changed elsewhere.
                float current = get();
                // The 0.0001 tolerance ignores float noise. SetValueWithoutNotify moves the handle
                // without firing the callback above, so nothing is written back.
                if (Mathf.Abs(current - known) > 0.0001f) { known = current; slider.SetValueWithoutNotify(current); }
                value.text = format(current);
            });
            return row;
        }

        VisualElement ToggleRow(string key, Func<bool> get, Action<bool> set)
        {
            VisualElement row = Box("row settings-row");
            Label caption = Text("label settings-label");
            Toggle toggle = C(new Toggle { value = get() }, "toggle");
            // Toggles write straight through, with no snapping.
            toggle.RegisterValueChangedCallback(e => set(e.newValue));
            row.Add(caption);
            row.Add(toggle);
            _refresh.Add(() =>
            {
                caption.text = Loc.T(key);
                bool current = get();
                // This keeps the checkbox in step with changes made elsewhere, without firing the
                // change callback.
                if (toggle.value != current) toggle.SetValueWithoutNotify(current);
            });
            return row;
        }

        // No text-entry field anywhere on this page: arrows that move through a computed
        // list and stop at the ends, with the current entry between them.
        VisualElement StepperRow(string key, Func<int> count, Func<int> get, Action<int> set, Func<int, string> name)
        {
            VisualElement row = Box("row settings-row");
            Label caption = Text("label settings-label");
            VisualElement stepper = Box("settings-stepper");
            Button prev = Plank(() =>
            {
                // An empty list makes the arrow do nothing, and Max keeps the index from going
                // below 0.
                if (count() <= 0) return;
                set(Mathf.Max(0, get() - 1));
            }, "btn settings-arrow");
            prev.text = "◀";
            Label current = Text("settings-choice");
            Button next = Plank(() =>
            {
                // Min keeps the index at the last entry or below.
                if (count() <= 0) return;
                set(Mathf.Min(count() - 1, get() + 1));
            }, "btn settings-arrow");
            next.text = "▶";
            stepper.Add(prev);
            stepper.Add(current);
            stepper.Add(next);
            row.Add(caption);
            row.Add(stepper);
            _refresh.Add(() =>
            {
                caption.text = Loc.T(key);
                int c = count();
                int i = get();
                // An en dash stands in when the list is empty.
                current.text = c > 0 ? name(i) : "–";
                // The arrows disable at the ends. For example, with c = 3 and i = 2, previous is
                // enabled and next is disabled.
                prev.SetEnabled(c > 0 && i > 0);
                next.SetEnabled(c > 0 && i < c - 1);
            });
            return row;
        }

        VisualElement KeyRow(GameKey k)
        {
            VisualElement row = Box("row settings-row settings-key-row");
            Label caption = Text("label settings-label settings-key-label");
            Button button = null;
            // button is declared first so that the click closure can hand the button itself to
            // StartCapture.
            button = Plank(() => StartCapture(k, button), "btn settings-key");
            row.Add(caption);
            row.Add(button);
            _refresh.Add(() =>
            {
                caption.text = Loc.T(KeyBindings.ActionName(k));
                // Only the row being captured shows the prompt and the waiting style.
                bool waiting = _capturing && _captureFor == k;
                button.text = waiting ? Loc.T("Press a key…") : KeyName(KeyBindings.Label(k));
                button.EnableInClassList("settings-key-wait", waiting);
            });
            return row;
        }

        void StartCapture(GameKey k, Button button)
        {
            // A capture that just ended cannot start the next one in the same or the
            // following frame.
            if (Time.frameCount - _captureEndFrame <= 1) return;
            // Clicking the waiting row again cancels the capture. Clicking another row moves the
            // capture to that row.
            if (_capturing && _captureFor == k) { EndCapture(); return; }
            _capturing = true;
            _captureFor = k;
            _captureButton = button;
            // Starting a capture clears any earlier reserved-key message.
            _reservedKey = null;
        }

        void EndCapture()
        {
            // Close and the reset button call this even when nothing is being captured.
            if (!_capturing) return;
            _capturing = false;
            // This frame feeds the check in StartCapture. For example, if a capture ends in frame
            // 50, clicks in frames 50 and 51 are ignored and frame 52 can start a new capture.
            _captureEndFrame = Time.frameCount;
            _reservedKey = null;
            // A focused row would keep swallowing later keystrokes (Space presses a focused
            // button).
            if (_captureButton != null) _captureButton.Blur();
            _captureButton = null;
        }

        // Reads the whole keyboard; returns true when Esc cancelled the capture.
        bool UpdateCapture(Keyboard kb)
        {
            if (!_capturing || kb == null) return false;
            // Esc is checked before the key scan, so Esc itself is never bound.
            if (kb.escapeKey.wasPressedThisFrame)
            {
                EndCapture();
                return true;
            }
            // If several keys go down in the same frame, the first bindable one in allKeys order
            // wins.
            ReadOnlyArray<KeyControl> keys = kb.allKeys;
            for (int i = 0; i < keys.Count; i++)
            {
                KeyControl key = keys[i];
                if (key == null || !key.wasPressedThisFrame) continue;
                Key code = key.keyCode;
                if (!KeyBindings.CanBind(code))
                {
                    // Reserved keys refuse and keep the capture open; the hint says why
                    // nothing changed.
                    _reservedKey = KeyName(KeyBindings.KeyLabel(code));
                    // The reserved-key hint lasts 2.5 seconds of real time.
                    _reservedUntil = Time.unscaledTime + 2.5f;
                    continue;
                }
                // The binding is written first and the capture ends after it. Returning false
                // tells Update that Esc was not used here.
                KeyBindings.Set(_captureFor, code);
                EndCapture();
                return false;
            }
            return false;
        }

        // Single-character key names are shown as they are; longer ones are translated.
        static string KeyName(string label)
        {
            // For example, "Q" is shown as it is and "Space" goes through translation; null or
            // empty labels come back unchanged.
            return !string.IsNullOrEmpty(label) && label.Length >= 2 ? Loc.T(label) : label;
        }

        /// <summary>
        /// Rounds to the nearest multiple of step.
        /// </summary>
        static float Step(float v, float step) { return Mathf.Round(v / step) * step; }
        static string Percent(float v) { return Mathf.RoundToInt(v * 100f) + " %"; }

        // Czech writes the decimal comma.
        static string Times(float v)
        {
            // Invariant formatting always gives a dot, for example 1.5 becomes "1.50×". Czech then
            // turns it into "1,50×".
            string s = v.ToString("0.00", CultureInfo.InvariantCulture);
            return (Loc.Czech ? s.Replace('.', ',') : s) + "×";
        }

        // The "Mobile" and "PC" quality tiers are shown as Low and High.
        static string QualityName(int i)
        {
            string[] names = QualitySettings.names;
            // An index outside the list shows a dash instead of throwing.
            if (i < 0 || i >= names.Length) return "–";
            string n = names[i];
            if (n == "Mobile") n = "Low";
            else if (n == "PC") n = "High";
            return Loc.T(n);
        }

        // Width × height of a mode, with its refresh rate when the monitor reports one.
        static string ResolutionName(int i)
        {
            Resolution[] modes = Screen.resolutions;
            if (i < 0 || i >= modes.Length) return "–";
            Resolution r = modes[i];
            // The refresh rate is rounded, so 59.94 shows as 60 Hz. A rate that rounds to 0 is
            // left out.
            int hz = Mathf.RoundToInt((float)r.refreshRateRatio.value);
            return hz > 0 ? r.width + " × " + r.height + "  ·  " + hz + " Hz" : r.width + " × " + r.height;
        }

        /// <summary>
        /// Runs every frame while the screen is open, so every label and row is rebuilt from the
        /// current language and settings.
        /// </summary>
        void RefreshAll()
        {
            _title.text = Loc.T("Settings").ToUpperInvariant();
            // For its 2.5 seconds, the reserved-key message takes priority over the capture
            // prompt.
            if (_reservedKey != null && Time.unscaledTime < _reservedUntil)
                _hint.text = Loc.F("{0} is reserved – press another key", _reservedKey);
            else if (_capturing)
                _hint.text = Loc.T("Press a key · Esc cancels");
            else
                _hint.text = Loc.T("Esc closes the settings");
            _back.text = Loc.T("Back");
            _editorNote.text = Loc.T("In the editor, resolution and fullscreen apply only in the built game.");
            _keysNote.text = Loc.T("Keys of the gunslinger on foot; the command view keeps its own.");
            _resetKeys.text = Loc.T("Reset keys");
            // The reset button is greyed out while every binding is already the default.
            _resetKeys.SetEnabled(!KeyBindings.AllDefault);
            // Closures run in the order the rows were built.
            foreach (Action a in _refresh) a();
        }

        void Update()
        {
            // Nothing happens until Build has made the root.
            if (_root == null) return;
            Keyboard kb = Keyboard.current;
            // Capture sees Esc before the screen does, so Esc during a capture only cancels it.
            // None of this runs while How to play is open.
            bool capturedEsc = _open && !HowToPlay.IsOpen && UpdateCapture(kb);
            // Otherwise Esc closes the screen, but not while How to play is open.
            if (_open && !capturedEsc && kb != null && kb.escapeKey.wasPressedThisFrame && !HowToPlay.IsOpen) Close();
            // Display is set every frame, so an Open or Close from anywhere shows up here.
            _root.style.display = _open ? DisplayStyle.Flex : DisplayStyle.None;
            if (!_open) return;

            RefreshAll();
        }

        // The cursor stays free and visible while the page is open.
        void LateUpdate()
        {
            // LateUpdate runs after all Update calls, so in each frame the screen is open, this
            // unlocks and shows the cursor again even if an Update locked it.
            if (!_open) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }
}
