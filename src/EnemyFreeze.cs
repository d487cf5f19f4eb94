/*
 * Four Harmony prefixes skip FixedUpdate on Enemy, Zombie, Machine and Drone components while that
 * component is among FisterWorld's victims.
 */
using System;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BeltaLin
{
    /// <summary>Enemies that are currently being flown by the player's hits skip
    /// their own FixedUpdate, so their AI does not fight the flight.</summary>
    [HarmonyPatch(typeof(Enemy), "FixedUpdate")]
    internal static class EnemyFixedPatch
    {
        /// <summary>
        /// Returning false skips the original FixedUpdate. The empty-list test lets every enemy run
        /// normally, without the IsVictim lookup, whenever nothing is in flight.
        /// </summary>
        static bool Prefix(Enemy __instance)
        {
            return FisterWorld.Victims.Count == 0 || !FisterWorld.IsVictim(__instance);
        }
    }

    [HarmonyPatch(typeof(Zombie), "FixedUpdate")]
    internal static class ZombieFixedPatch
    {
        static bool Prefix(Zombie __instance)
        {
            return FisterWorld.Victims.Count == 0 || !FisterWorld.IsVictim(__instance);
        }
    }

    [HarmonyPatch(typeof(Machine), "FixedUpdate")]
    internal static class MachineFixedPatch
    {
        static bool Prefix(Machine __instance)
        {
            return FisterWorld.Victims.Count == 0 || !FisterWorld.IsVictim(__instance);
        }
    }

    [HarmonyPatch(typeof(Drone), "FixedUpdate")]
    internal static class DroneFixedPatch
    {
        static bool Prefix(Drone __instance)
        {
            return FisterWorld.Victims.Count == 0 || !FisterWorld.IsVictim(__instance);
        }
    }
}
