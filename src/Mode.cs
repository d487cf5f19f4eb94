/*
 * Harmony patches on NewMovement hand player movement to the mod while FisterMode.Active is true.
 * The FixedUpdate prefix runs the controller's FixedStep instead of the stock step. Input
 * handling, floor snapping and clinging are skipped. Landing only clears fall state when grounded.
 * The Update postfix overwrites boostCharge after the stock Update so the meter shows the sim's
 * charge.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using BeltaLin.Core;
using Object = UnityEngine.Object;

namespace BeltaLin
{
    // Gameplay patches: the stock movement is bypassed for as long as Fister mode is active.
    [HarmonyPatch(typeof(NewMovement), "FixedUpdate")]
    internal static class MovementFixedUpdatePatch
    {
        private static bool Prefix(NewMovement __instance)
        {
            // Without a controller instance, the stock FixedUpdate still runs even in Fister mode.
            if (!FisterMode.Active || FisterController.Instance == null) return true;
            FisterController.Instance.player.FixedStep(__instance);
            return false;   // the stock controller never runs
        }
    }

    [HarmonyPatch(typeof(NewMovement), "HandleInputs")]
    internal static class MovementInputsPatch
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original method.
        /// </summary>
        private static bool Prefix() { return !FisterMode.Active; }
    }

    [HarmonyPatch(typeof(NewMovement), "TryFloorSnap")]
    internal static class FloorSnapPatch
    {
        private static bool Prefix() { return !FisterMode.Active; }
    }

    [HarmonyPatch(typeof(NewMovement), "Cling")]
    internal static class ClingPatch
    {
        private static bool Prefix() { return !FisterMode.Active; }
    }

    [HarmonyPatch(typeof(NewMovement), "CheckLanding")]
    internal static class LandingPatch
    {
        private static bool Prefix(NewMovement __instance)
        {
            if (!FisterMode.Active) return true;
            // Only the grounded reset of fall state is kept from landing.
            if (__instance.gc.onGround) { __instance.falling = false; __instance.fallSpeed = 0f; }
            return false;
        }
    }

    [HarmonyPatch(typeof(NewMovement), "Update")]
    internal static class MovementUpdatePatch
    {
        private static void Postfix(NewMovement __instance)
        {
            if (!FisterMode.Active || FisterController.Instance == null) return;
            // The boost meter shows the charge; it is full once an instant charge is ready.
            __instance.boostCharge = FisterController.Instance.player.sim.InstantChargeReady()
                ? 300f : 300f * Mathf.Clamp01(FisterController.Instance.player.sim.Charge());
        }
    }
}
