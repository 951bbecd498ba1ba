// Stand-in for Unity's Input System (UnityEngine.InputSystem): one keyboard and one mouse whose controls the start presses between frames.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    // Numbering matches DRAVOLIN.Core.KeyMap, which stores these values in the player's settings.
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert,
        Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5,
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class Keyboard
    {
        private readonly KeyControl[] _keys;

        public static Keyboard current { get; } = new Keyboard();

        private Keyboard()
        {
            var all = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[all.Length - 1];
            foreach (var k in all)
                if (k != Key.None) _keys[(int)k - 1] = new KeyControl(k);
        }

        public KeyControl this[Key key] => key > Key.None && (int)key <= _keys.Length ? _keys[(int)key - 1] : throw new ArgumentOutOfRangeException(nameof(key));
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(_keys);

        // Stand-in only: a key by its enum or control name ("space", "LeftShift", "a", "1", "esc", "spaceKey"); null if unknown.
        public KeyControl FindKey(string keyName)
        {
            if (string.IsNullOrWhiteSpace(keyName)) return null;
            string n = keyName.Trim();
            if (n.Length > 3 && n.EndsWith("Key", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 3);
            n = n.ToLowerInvariant() switch
            {
                "shift" => "LeftShift", "ctrl" or "control" => "LeftCtrl", "alt" => "LeftAlt", "esc" => "Escape",
                "return" => "Enter", "up" => "UpArrow", "down" => "DownArrow", "left" => "LeftArrow", "right" => "RightArrow",
                "del" => "Delete", "`" => "Backquote", _ => n.Length == 1 && char.IsDigit(n[0]) ? "Digit" + n : n,
            };
            return Enum.TryParse(n, true, out Key k) && k != Key.None && Enum.IsDefined(typeof(Key), k) ? this[k] : null;
        }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
    }

    public class Pointer
    {
        public Vector2Control position { get; } = new Vector2Control("position", false);
        public Vector2Control delta { get; } = new Vector2Control("delta", true);
    }

    public class Mouse : Pointer
    {
        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl("leftButton", "Left Button");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton", "Right Button");
        public ButtonControl middleButton { get; } = new ButtonControl("middleButton", "Middle Button");
        public Vector2Control scroll { get; } = new Vector2Control("scroll", true);

        private Mouse() { }

        // Stand-in only: the pointer's screen position (pixels, y up from the bottom), kept until moved again.
        public void SetPosition(Vector2 screenPosition) => position.Set(screenPosition);

        // Stand-in only: every button up and the motion spent, for a new world whose frames count from 0 again.
        internal void Forget()
        {
            leftButton.Forget();
            rightButton.Forget();
            middleButton.Forget();
            delta.Forget();
            scroll.Forget();
        }

        // Stand-in only: "left", "right", "middle" (or the control names); null if unknown.
        public ButtonControl FindButton(string buttonName)
        {
            switch (buttonName?.Trim().ToLowerInvariant())
            {
                case "left": case "leftbutton": return leftButton;
                case "right": case "rightbutton": return rightButton;
                case "middle": case "middlebutton": return middleButton;
                default: return null;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // Presses and releases made between frames N and N+1 count for frame N+1, as Unity samples input at a frame's start.
    public class ButtonControl : InputControl<float>
    {
        private bool _down;
        private int _pressFrame = -1;
        private int _releaseFrame = -1;

        internal ButtonControl(string name, string displayName) { this.name = name; this.displayName = displayName; }

        public bool isPressed => _down;
        public bool wasPressedThisFrame => _pressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => _releaseFrame == Time.frameCount;
        public override float ReadValue() => _down ? 1f : 0f;

        // Stand-in only: call between frames.
        public void Press()
        {
            if (_down) return;
            _down = true;
            _pressFrame = Time.frameCount + 1;
        }

        // Stand-in only: up, with no press or release stamped on any frame.
        internal void Forget()
        {
            _down = false;
            _pressFrame = _releaseFrame = -1;
        }

        // Stand-in only: call between frames; a Press and Release before the same frame read as a tap.
        public void Release()
        {
            if (!_down) return;
            _down = false;
            _releaseFrame = Time.frameCount + 1;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; }

        internal KeyControl(Key key) : base(char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1), Label(key)) { keyCode = key; }

        private static string Label(Key key)
        {
            if (key >= Key.Digit1 && key <= Key.Digit0) return key == Key.Digit0 ? "0" : ((int)key - (int)Key.Digit1 + 1).ToString();
            return key.ToString();
        }
    }

    // A persistent value (position) or one that lasts a single frame and then reads zero (delta, scroll).
    public class Vector2Control : InputControl<Vector2>
    {
        private readonly bool _perFrame;
        private Vector2 _value;
        private int _frame = -1;

        internal Vector2Control(string name, bool perFrame) { this.name = name; displayName = name; _perFrame = perFrame; }

        public override Vector2 ReadValue() => !_perFrame || _frame == Time.frameCount ? _value : Vector2.zero;

        internal void Forget() => _frame = -1;

        // Stand-in only: call between frames; per-frame values set twice before a frame add up, like motion events do.
        public void Set(Vector2 value)
        {
            if (!_perFrame) { _value = value; return; }
            int next = Time.frameCount + 1;
            _value = _frame == next ? _value + value : value;
            _frame = next;
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _array;

        public ReadOnlyArray(TValue[] array) { _array = array; }

        public int Count => _array?.Length ?? 0;
        public TValue this[int index] => _array[index];

        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
