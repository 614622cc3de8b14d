// Stand-in for the Unity engine: Input System keyboard, controls and actions driven by Press/Release. Not the engine.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class KeyControl : ButtonControl
    {
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        W, A, S, D, UpArrow, DownArrow, LeftArrow, RightArrow,
        Digit1, Digit2, Digit3, Digit4, Numpad1, Numpad2, Numpad3, Numpad4,
        Escape, Enter, LeftAlt, RightAlt
    }

    public class Gamepad
    {
        public static Gamepad current => null;
        public ButtonControl buttonEast { get; } = new ButtonControl();
        public ButtonControl startButton { get; } = new ButtonControl();
    }

    public class Keyboard
    {
        private static readonly List<(Key key, bool down)> pending = new List<(Key, bool)>();
        private readonly KeyControl[] keys = new KeyControl[Enum.GetValues(typeof(Key)).Length];

        private Keyboard()
        {
            for (int i = 0; i < keys.Length; i++) keys[i] = new KeyControl();
        }

        public static Keyboard current { get; private set; } = new Keyboard();

        internal KeyControl this[Key key] => keys[(int)key];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];

        /// <summary>Stand-in: the key goes down at the start of the next Step.</summary>
        public static void Press(Key key) => pending.Add((key, true));

        /// <summary>Stand-in: the key goes up at the start of the next Step.</summary>
        public static void Release(Key key) => pending.Add((key, false));

        /// <summary>Drops all key state, pending presses and enabled actions (Engine.Reset).</summary>
        internal static void Reset()
        {
            pending.Clear();
            current = new Keyboard();
            InputAction.Enabled.Clear();
        }

        /// <summary>
        /// Called by Engine.Step first: applies pending presses in order (one change per key per frame, the rest
        /// waits for the next frame), then raises performed for enabled button actions whose key went down (an
        /// exception in a handler is logged, as Unity does).
        /// </summary>
        internal static void BeginFrame()
        {
            foreach (KeyControl k in current.keys) k.wasPressedThisFrame = false;
            var changed = new HashSet<Key>();
            int n = 0;
            for (; n < pending.Count && changed.Add(pending[n].key); n++)
            {
                KeyControl k = current[pending[n].key];
                k.wasPressedThisFrame = pending[n].down && !k.isPressed;
                k.isPressed = pending[n].down;
            }
            pending.RemoveRange(0, n);
            foreach (InputAction a in InputAction.Enabled.ToArray())
            {
                try
                {
                    a.RaiseIfPressed();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
        }
    }

    public enum InputActionType
    {
        Value,
        Button
    }

    public sealed class InputAction
    {
        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        private readonly Key[] keys;
        private readonly InputActionType type;

        public struct CallbackContext
        {
        }

        /// <summary>Stand-in: a Value action reads keys as Vector2 in groups of up, down, left, right; a Button
        /// action is pressed while any of its keys is.</summary>
        public InputAction(InputActionType type, params Key[] keys)
        {
            this.type = type;
            this.keys = keys;
        }

        public event Action<CallbackContext> performed;

        /// <summary>Stand-in factory: the Vector2 move action on WASD and the arrows.</summary>
        public static InputAction Move() => new InputAction(InputActionType.Value,
            Key.W, Key.S, Key.A, Key.D, Key.UpArrow, Key.DownArrow, Key.LeftArrow, Key.RightArrow);

        public void Enable()
        {
            if (!Enabled.Contains(this)) Enabled.Add(this);
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (type == InputActionType.Button) return (TValue)(object)(Down(k => k.isPressed) ? 1f : 0f);
            var v = new Vector2((Dir(3) ? 1f : 0f) - (Dir(2) ? 1f : 0f), (Dir(0) ? 1f : 0f) - (Dir(1) ? 1f : 0f));
            return (TValue)(object)(v.sqrMagnitude > 0f ? v.normalized : v);
        }

        internal void RaiseIfPressed()
        {
            if (type == InputActionType.Button && Down(k => k.wasPressedThisFrame))
                performed?.Invoke(default);
        }

        private bool Dir(int d)
        {
            for (int i = d; i < keys.Length; i += 4)
                if (Keyboard.current[keys[i]].isPressed) return true;
            return false;
        }

        private bool Down(Func<KeyControl, bool> test)
        {
            foreach (Key k in keys)
                if (test(Keyboard.current[k])) return true;
            return false;
        }
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }

        /// <summary>Stand-in: a reference asset holding the given action.</summary>
        public static InputActionReference Create(InputAction action)
        {
            InputActionReference r = CreateInstance<InputActionReference>();
            r.action = action;
            return r;
        }
    }
}
