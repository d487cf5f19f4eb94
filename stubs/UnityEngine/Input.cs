// Stand-in for the Unity Input System: devices whose controls a host presses by path (InputControls), Keyboard, InputAction with bindings and 2DVector composites, InputActionMap.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utility;

namespace UnityEngine.InputSystem
{
    // The host's hand on the devices. Paths are matched without regard to case, as the Input System does.
    public static class InputControls
    {
        static readonly HashSet<string> held = new HashSet<string>(), down = new HashSet<string>();
        internal static string Norm(string path) => (path ?? "").Trim().ToLowerInvariant();
        public static void Press(string path) { var p = Norm(path); if (held.Add(p)) down.Add(p); }
        public static void Release(string path) => held.Remove(Norm(path));
        public static void ReleaseAll() { foreach (var p in held.ToArray()) Release(p); }
        internal static bool IsHeld(string path) => held.Contains(Norm(path));
        internal static bool WentDown(string path) => down.Contains(Norm(path));
        internal static void EndFrame() => down.Clear();
    }

    public enum Key
    {
        /// <summary>
        /// Only part of the Input System's Key list, and from Escape onward the members have other
        /// numbers than there, so a key kept as a number does not match.
        /// </summary>
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// This is never null and is always the same object; in the Input System it is null when no
        /// keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        // The control's path is the key's name in lower case; the digit row is "<Keyboard>/1" and so on.
        public KeyControl this[Key key]
        {
            // A new KeyControl is made on each read, so two reads of one key share only the path;
            // the Input System returns the same control object each time.
            get
            {
                var n = key.ToString();
                return new KeyControl("<Keyboard>/" + (n.StartsWith("Digit") ? n.Substring(5) : n.ToLowerInvariant()));
            }
        }
    }

    public enum InputActionType { Value, Button }

    public struct InputBinding
    {
        public string name, path, overridePath;
        public bool isComposite, isPartOfComposite;
        public string effectivePath => overridePath ?? path;
        public override string ToString() => (name != null ? name + ":" : "") + effectivePath;
    }

    public class InputAction : IDisposable
    {
        internal readonly List<InputBinding> list = new List<InputBinding>();
        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(list.ToArray());

        /// <summary>
        /// The interactions, processors and expected control type are ignored here; the Input
        /// System applies them.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name; this.type = type;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }
        public override string ToString() => name;

        /// <summary>
        /// Interactions, processors and groups are ignored here, so a processor such as invert
        /// never changes a value read from this binding.
        /// </summary>
        public BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            list.Add(new InputBinding { path = path });
            return new BindingSyntax();
        }
        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            list.Add(new InputBinding { name = composite, path = composite, isComposite = true });
            return new CompositeSyntax(this);
        }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() { enabled = false; }

        // A disabled action reads as released, as in the Input System.
        IEnumerable<string> Plain() => list.Where(b => !b.isComposite && !b.isPartOfComposite).Select(b => b.effectivePath);
        public bool IsPressed() => enabled && (Plain().Any(InputControls.IsHeld) || ReadVector().sqrMagnitude > 0f);

        // Each 2DVector composite gives its parts' held direction; several add up and are capped at length 1.
        Vector2 ReadVector()
        {
            var v = Vector2.zero;
            for (int i = 0; i < list.Count; i++)
            {
                if (!list[i].isComposite) continue;
                for (int j = i + 1; j < list.Count && list[j].isPartOfComposite; j++)
                {
                    if (!InputControls.IsHeld(list[j].effectivePath)) continue;
                    // Only parts named up, down, left or right count, whatever the composite's
                    // type, so a 1DAxis with negative and positive parts reads nothing here.
                    switch (list[j].name?.ToLowerInvariant())
                    {
                        case "up": v.y += 1f; break;
                        case "down": v.y -= 1f; break;
                        case "left": v.x -= 1f; break;
                        case "right": v.x += 1f; break;
                    }
                }
            }
            return v.sqrMagnitude > 1f ? v.normalized : v;
        }
        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)ReadVector();
            if (typeof(TValue) == typeof(float)) return (TValue)(object)(Plain().Any(InputControls.IsHeld) ? 1f : 0f);
            // Any other type gives default here; the Input System throws InvalidOperationException
            // when the value type does not match the control.
            return default;
        }

        public struct BindingSyntax { }
        public struct CompositeSyntax
        {
            readonly InputAction action;
            internal CompositeSyntax(InputAction a) { action = a; }
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                action.list.Add(new InputBinding { name = name, path = binding, isPartOfComposite = true });
                return this;
            }
        }
    }

    public sealed class InputActionMap : IDisposable
    {
        readonly List<InputAction> list = new List<InputAction>();
        public string name { get; }
        public InputActionMap(string name = null) { this.name = name; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(list.ToArray());
        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string groups = null, string expectedControlLayout = null)
        {
            // No check on the name here; the Input System throws for a duplicate action name in
            // the map. Interactions, processors and groups are dropped as well.
            var a = new InputAction(name, type, binding);
            list.Add(a);
            return a;
        }
        public void Disable() { foreach (var a in list) a.Disable(); }
        public void Dispose() => Disable();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public string path { get; }
        internal ButtonControl(string path) { this.path = path; }
        public bool wasPressedThisFrame => InputControls.WentDown(path);
    }
    public class KeyControl : ButtonControl { internal KeyControl(string path) : base(path) { } }
}

namespace UnityEngine.InputSystem.Utility
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] items;
        internal ReadOnlyArray(TValue[] items) { this.items = items; }
        public int Count => items?.Length ?? 0;
        public TValue this[int index] => items[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(items ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
