/*
 * Switches the FISTER mode on and off for one NewMovement body and keeps the game's own gear
 * suppressed while it is on. Sync is the single entry point and is called with the wanted state.
 * Enter records what it hides: enabled layer-30 renderers under the body, active HUD objects,
 * whether weapons were active, and the boost charge. It also disables the replaced input actions.
 * Maintain repeats the suppression on every Sync while active, because other game code can turn
 * those things back on. Exit replays the recorded state, and the two Harmony prefixes below block
 * YesFist and YesWeapon while Active is true.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BeltaLin
{
    // FISTER gear mode and the input boundary: weapon actions (bar primary fire), fist actions,
    // jump, slide and dodge are taken from the game while the mode is on.
    internal static class FisterMode
    {
        internal static bool Active { get; private set; }

        private static readonly List<Renderer> hiddenRenderers = new List<Renderer>();
        private static readonly List<GameObject> hiddenHud = new List<GameObject>();
        private static bool hadWeaponsActive;
        private static float savedBoost = 300f;

        internal static void Sync(NewMovement nm, bool wants)
        {
            // If the body is gone or has been replaced, the recorded lists are cleared rather than
            // replayed and inputs are re-enabled. A later Enter can then start fresh on the new
            // body.
            if (Active && (nm == null || nm != boundTo)) { Active = false; boundTo = null; hiddenRenderers.Clear(); hiddenHud.Clear(); EnableGameInputs(true); }
            if (nm == null) return;
            if (wants && !Active) Enter(nm);
            else if (!wants && Active) Exit(nm);
            // Maintain also runs in the same call that entered, so the first frame is already
            // fully suppressed.
            if (Active) Maintain(nm);
        }

        // The body the mode was entered on.
        private static NewMovement boundTo;

        private static void Enter(NewMovement nm)
        {
            Active = true;
            boundTo = nm;
            GunControl gc = MonoSingleton<GunControl>.Instance;
            // Read before HideViewModel sets activated to false, so Exit knows whether weapons
            // were showing beforehand.
            hadWeaponsActive = gc != null && gc.activated;
            HideViewModel();

            hiddenRenderers.Clear();
            // Only renderers that are currently enabled are recorded, so Exit re-enables just
            // those and leaves ones that were already off alone.
            foreach (Renderer r in nm.GetComponentsInChildren<Renderer>(true))
                if (r.gameObject.layer == 30 && r.enabled) { r.enabled = false; hiddenRenderers.Add(r); }

            EnableGameInputs(false);
            savedBoost = nm.boostCharge;
            // No combat HUD while fisting.
            HideHud();
            FisterPlugin.Log.LogInfo("BeltaLin on");
        }

        private static void Exit(NewMovement nm)
        {
            // Active is cleared first so the YesFist and YesWeapon prefixes let the calls below
            // through.
            Active = false;
            foreach (Renderer r in hiddenRenderers) if (r != null) r.enabled = true;
            hiddenRenderers.Clear();
            EnableGameInputs(true);
            RestoreHud();
            FisterItems.ReturnToArm();
            // Boost is never restored below 300. A saved 150 comes back as 300, and a saved 350
            // stays 350.
            nm.boostCharge = Mathf.Max(savedBoost, 300f);
            FistControl fc = MonoSingleton<FistControl>.Instance;
            if (fc != null) fc.YesFist();
            GunControl gun = MonoSingleton<GunControl>.Instance;
            // Weapons come back if they were active at entry, or if the gun has any weapons and
            // the level is not over.
            if (gun != null && (hadWeaponsActive || (gun.allWeapons != null && gun.allWeapons.Count > 0 && !nm.levelOver)))
            {
                gun.YesWeapon();
                gun.activated = true;
            }
            // FisterPlayer.FixedStep turns gravity off on every step, so it has to be turned back
            // on here.
            if (nm.rb != null) PhysicsExtensions.SetGravityMode(nm.rb, true);
            boundTo = null;
            FisterPlugin.Log.LogInfo("BeltaLin off");
        }

        // Visual suppression for BOTH the gun and fist hierarchies.
        private static void HideViewModel()
        {
            GunControl gc = MonoSingleton<GunControl>.Instance;
            if (gc != null) { gc.NoWeapon(); gc.activated = false; }
            FistControl fc = MonoSingleton<FistControl>.Instance;
            if (fc != null) fc.NoFist();
        }

        private static void Maintain(NewMovement nm)
        {
            GunControl gc = MonoSingleton<GunControl>.Instance;
            // Anything the game reactivated since the last call, such as a weapon pickup, is
            // switched off again.
            if (gc != null && (gc.activated || (gc.currentWeapon != null && gc.currentWeapon.activeSelf)))
            { gc.NoWeapon(); gc.activated = false; }
            FistControl fc = MonoSingleton<FistControl>.Instance;
            if (fc != null && fc.activated) fc.NoFist();
            EnableGameInputs(false); // tolerate a refreshed input-system instance mid-mode
            // Per-frame too: pickups and the level's own hud writes keep the defaults lit.
            HideHud();
        }

        private static IEnumerable<GameObject> GearHud()
        {
            HudController hud = HudController.Instance;
            if (hud != null)
            {
                if (hud.weaponIcon != null) yield return hud.weaponIcon;
                if (hud.armIcon != null) yield return hud.armIcon;
            }
            RailcannonMeter rm = MonoSingleton<RailcannonMeter>.Instance;
            if (rm != null) yield return rm.gameObject;
        }

        // Presence is asserted every frame; restoration replays exactly what we hid.
        private static void HideHud()
        {
            // Only objects this call actually deactivates are recorded. Contains keeps the list
            // free of duplicates even though this runs every frame.
            foreach (GameObject o in GearHud())
                if (o.activeSelf)
                {
                    o.SetActive(false);
                    if (!hiddenHud.Contains(o)) hiddenHud.Add(o);
                }
        }

        private static void RestoreHud()
        {
            // Entries can be destroyed objects by now, so those are skipped.
            foreach (GameObject o in hiddenHud) if (o != null) o.SetActive(true);
            hiddenHud.Clear();
        }

        // The game's own actions the mode takes over: every weapon action except primary fire,
        // every fist action, and jump, slide and dodge.
        private static IEnumerable<InputAction> ReplacedActions()
        {
            InputManager im = MonoSingleton<InputManager>.Instance;
            // With no input manager or input source nothing is yielded, so EnableGameInputs then
            // does nothing.
            if (im == null) yield break;
            if (im.InputSource == null) yield break;
            InputActions actions = im.InputSource.Actions;
            // Primary fire is the one weapon action left with the game.
            foreach (InputAction action in actions.Weapon.Get().actions)
                if (action != actions.Weapon.PrimaryFire) yield return action;
            foreach (InputAction action in actions.Fist.Get().actions)
                yield return action;
            yield return actions.Movement.Jump;
            yield return actions.Movement.Slide;
            yield return actions.Movement.Dodge;
        }

        private static void EnableGameInputs(bool enable)
        {
            foreach (InputAction action in ReplacedActions())
            {
                // Actions are only toggled when their state differs, which makes repeated
                // per-frame calls cheap.
                if (enable && !action.enabled) action.Enable();
                else if (!enable && action.enabled) action.Disable();
            }
        }
    }
    /// <summary>
    /// A Harmony prefix that returns false skips the original method, so YesFist does nothing while
    /// the mode is active.
    /// </summary>
    [HarmonyPatch(typeof(FistControl), "YesFist")]
    internal static class NoFistWhileFister
    {
        // No fists while Fister is on.
        private static bool Prefix() { return !FisterMode.Active; }
    }

    [HarmonyPatch(typeof(GunControl), "YesWeapon")]
    internal static class NoWeaponWhileFister
    {
        private static bool Prefix() { return !FisterMode.Active; }
    }
}
