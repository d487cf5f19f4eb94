/*
 * Binds the mod's travel and launch multipliers to a BepInEx config file and picks the multiplier
 * for the sim's current movement. BindAll must run before any entry is read; until then
 * TravelScale returns 1. Bind gives most keys a shared 0.1 to 2 range, while throw friction and
 * maximum travel get their own ranges.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using BeltaLin.Core;

namespace BeltaLin
{
    // Configurable travel and launch multipliers, all in the "Room scale" section.
    internal static class Tuning
    {
        /// <summary>
        /// Each entry stays null until BindAll runs, so reading Value earlier throws.
        /// </summary>
        internal static ConfigEntry<float> Sprint, CriticalDash, AirKick, Railing, MegaBoost, Dive,
            RocketPunch, WallParry, RailingBounce, ParryJump, GroundParry, GroundHop,
            Ragdoll, RailingReverse, JabShove, EnemyLaunch, Throw, ParryJumpHorizontal;
        internal static ConfigEntry<float> ThrowGroundFriction, ThrowMaxTravel;

        private static ConfigEntry<float> Bind(ConfigFile cfg, string key, float def, string what)
        {
            // Every key goes in the same section; the default applies when the key is absent from
            // the file, and accepted values are limited to 0.1 through 2.
            return cfg.Bind("Room scale", key, def,
                new ConfigDescription(what, new AcceptableValueRange<float>(0.1f, 2f)));
        }

        internal static void BindAll(ConfigFile cfg)
        {
            // Each call supplies the key, the default and the description written to the config
            // file.
            Sprint = Bind(cfg, "ChargedSprintTravel", 1f, "Charged sprint speed (travel multiplier).");
            CriticalDash = Bind(cfg, "CriticalDashTravel", 0.7f, "Critical fist dash distance (travel multiplier).");
            AirKick = Bind(cfg, "AirKickTravel", 0.45f, "Air kick dash distance (travel multiplier).");
            Railing = Bind(cfg, "RailingTravel", 0.5f, "Railing dash distance (travel multiplier).");
            MegaBoost = Bind(cfg, "MegaBoostTravel", 0.75f, "Railing mega boost distance (travel multiplier, on top of the railing's).");
            Dive = Bind(cfg, "DiveTravel", 0.7f, "Dive bomb distance (travel multiplier).");
            RocketPunch = Bind(cfg, "RocketPunchTravel", 0.6f, "Rocket punch flight (travel multiplier).");
            WallParry = Bind(cfg, "WallParryLaunch", 0.5f, "Ragdoll wall parry launch (impulse multiplier).");
            RailingBounce = Bind(cfg, "RailingWallReverseLaunch", 0.3f, "Railing wall reverse / bounce (impulse multiplier).");
            ParryJump = Bind(cfg, "ParryJumpLaunch", 1f, "Parry jump height (impulse multiplier). Keep >= 0.8 so ledges stay reachable.");
            GroundParry = Bind(cfg, "SurfaceParryLaunch", 0.7f, "Mid-air wall and floor parry rebounds (impulse multiplier).");
            GroundHop = Bind(cfg, "GroundPunchHopLaunch", 0.85f, "Ground-punch hop (impulse multiplier).");
            Ragdoll = Bind(cfg, "SelfRagdollTravel", 1f, "John's own ragdoll flights after being hit or parried (travel multiplier).");
            EnemyLaunch = Bind(cfg, "EnemyLaunch", 0.9f, "Launch speed given to enemies by punches, kicks and shockwaves (0.9: a full punch sends a survivor about 40 u/s, across a room).");
            RailingReverse = Bind(cfg, "RailingParryReverseLaunch", 0.5f, "Railing reversed off a wall with a parry: Fister doubles the dash speed; 0.5 keeps the approach speed.");
            JabShove = Bind(cfg, "JabShove", 2f, "Shove a tap jab gives a standing enemy (x half the punch impulse, Fister's stagger).");
            Throw = Bind(cfg, "ThrowLaunch", 1f, "Grab throw speed (1.0 = Fister's 27 F/s, about 32 u/s; not reduced by EnemyLaunch).");
            // Friction and maximum travel need ranges wider than Bind's, so they are bound
            // directly.
            ThrowGroundFriction = cfg.Bind("Room scale", "ThrowGroundFriction", 3f,
                new ConfigDescription("Floor friction on a thrown body once it lands (x Fister's ragdoll friction), so a hard throw does not skid out of the arena.",
                    new AcceptableValueRange<float>(1f, 10f)));
            ThrowMaxTravel = cfg.Bind("Room scale", "ThrowMaxTravel", 40f,
                new ConfigDescription("Units a thrown enemy flies before it is slowed hard if it has hit nothing (arena-sized; walls stop it first indoors).",
                    new AcceptableValueRange<float>(10f, 500f)));
            ParryJumpHorizontal = Bind(cfg, "ParryJumpHorizontal", 0.6f, "Forward travel during a parry jump's flight (the rise is ParryJumpLaunch). Air control keeps him at walking speed, so this scales the distance covered.");
        }

        // The travel multiplier for whatever movement the sim is currently in.
        internal static float TravelScale(Sim sim)
        {
            // Sprint is the first entry BindAll sets, so null here means nothing is bound yet and
            // the neutral 1 is used.
            if (Sprint == null) return 1f;
            // The first matching state wins, so a state higher in this list overrides any lower
            // one that is true at the same time.
            if (sim.IsOverchargeDashing())
                return Railing.Value * (sim.IsOverchargeDashMegaBoosted() ? MegaBoost.Value : 1f);
            if (sim.IsAirKickDashing()) return AirKick.Value;
            if (sim.IsRocketPunchDiving()) return Dive.Value;
            if (sim.IsCriticalDashing()) return CriticalDash.Value;
            if (sim.IsRocketPunchAscending()) return RocketPunch.Value;
            // Ragdoll scaling applies only when none of the dash or punch states above is active.
            if (sim.IsLimp()) return Ragdoll.Value;
            // Sprint scaling needs both ground contact and a running sprint charge timer.
            if (sim.IsGrounded() && sim.SprintChargeTimer() > 0f) return Sprint.Value;
            // Any other movement, such as walking, is unscaled.
            return 1f;
        }
    }
}
