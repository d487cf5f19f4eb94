/*
 * Builds button actions that copy the effective binding paths of the game's primary fire,
 * secondary fire and punch actions, then reads them along with the game's move vector. The copies
 * are rebuilt when the input source object changes or after Invalidate. Until an InputManager with
 * a source exists, Read returns every button up and zero movement.
 */
using BeltaLin.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BeltaLin
{
    /// <summary>
    /// Fister's per-frame input, read from copies of ULTRAKILL's own bindings: primary fire is the fist,
    /// secondary fire the parry and the punch binding the grab. Movement comes from the game's move action.
    /// </summary>
    internal static class FisterInput
    {
        internal struct State
        {
            internal bool fist, parry, grab;
            internal Vector2 move;
        }

        static InputAction fist, parry, grab;
        /// <summary>
        /// The input source the copies were made from, compared by reference.
        /// </summary>
        static object builtFor;

        static InputAction Clone(InputAction src, string name)
        {
            var a = new InputAction(name: name, type: InputActionType.Button);
            // Composite bindings and their parts are skipped, and so are empty paths; only
            // single-path bindings carry over.
            foreach (var b in src.bindings)
                if (!b.isComposite && !b.isPartOfComposite)
                {
                    string path = b.effectivePath;
                    if (!string.IsNullOrEmpty(path)) a.AddBinding(path);
                }
            a.Enable();
            return a;
        }

        static void Ensure()
        {
            var im = MonoSingleton<InputManager>.Instance;
            if (im == null || im.InputSource == null) return;
            // The copies are reused while the same source object is in place.
            if (builtFor == (object)im.InputSource && fist != null) return;
            Dispose();
            var actions = im.InputSource.Actions;
            fist = Clone(actions.Weapon.PrimaryFire, "FisterFist");
            parry = Clone(actions.Weapon.SecondaryFire, "FisterParry");
            grab = Clone(actions.Fist.Punch, "FisterGrab");
            builtFor = im.InputSource;
        }

        internal static void Dispose()
        {
            foreach (var a in new[] { fist, parry, grab })
                if (a != null)
                {
                    a.Disable();
                    a.Dispose();
                }
            grab = parry = fist = null;
            builtFor = null;
        }

        /// <summary>Drop the copies so the next read rebuilds them.</summary>
        internal static void Invalidate() { Dispose(); }

        internal static State Read()
        {
            Ensure();
            var s = new State();
            var im = MonoSingleton<InputManager>.Instance;
            // Ensure builds nothing without a manager or source, so this returns the empty state.
            if (fist == null || im == null) return s;
            s.fist = fist.IsPressed();
            s.parry = parry.IsPressed();
            s.grab = grab.IsPressed();
            s.move = im.InputSource.Move.ReadValue<Vector2>();
            return s;
        }
    }
}
