using BepInEx.Configuration;
using HarmonyLib;
using BeltaLin.Core;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BeltaLin
{
    internal static class FisterConfig
    {
        internal static ConfigEntry<bool> StartEnabled;
        internal static ConfigEntry<Key> ToggleKey;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> ScreenShake;
        internal static ConfigEntry<bool> LethalSelfMoves;
        internal static ConfigEntry<float> DamageScale;
        internal static ConfigEntry<bool> WhiffKnockdowns, InstantChargeOnKill, RagdollOnHit;
        internal static ConfigEntry<float> PunchDamage, JabDamageFraction, HeavyPunchFraction, BossPunchFraction, CriticalPunchMultiplier;
        internal static ConfigEntry<bool> HitStop;
        internal static ConfigEntry<float> SurfaceParryBuffer, SurfaceParryLate;
        internal static ConfigEntry<float> AirKickDamage, AirKickHeavyFraction, AirKickBossFraction;
        internal static ConfigEntry<float> AirKickLaunch;
        internal static ConfigEntry<float> AirKickChainBonus, AirKickChainWindow;
        internal static ConfigEntry<float> BossDamageScale;
        internal static ConfigEntry<float> KillProtectHealth;
        internal static ConfigEntry<int> AirKickChainMax;
        internal static ConfigEntry<bool> LiveRagdollTint;
        internal static ConfigEntry<int> ConfigVersion;

        internal static void Bind(ConfigFile cfg)
        {
            StartEnabled = cfg.Bind("General", "StartAsBeltaLin", true, "Play as BeltaLin when a level starts. Toggle in game with the toggle key.");
            ToggleKey = cfg.Bind("General", "ToggleKey", Key.F7, "Switches between BeltaLin and V1 (restores V1's controls, health, weapons and camera).");
            Volume = cfg.Bind("Audio", "Volume", 1f, new ConfigDescription("BeltaLin's sounds, on top of the game's SFX volume.", new AcceptableValueRange<float>(0f, 2f)));
            ScreenShake = cfg.Bind("Camera", "ScreenShake", true, "Fister's own hit shake. The game's screen shake setting also scales it.");
            LethalSelfMoves = cfg.Bind("Combat", "LethalSelfMoves", true,
                "As in Fister: the 10 s overcharge self-destruct, a mega-boosted railing into a wall and a parried dive or railing kill John. Off: a long hard knockdown instead.");
            DamageScale = cfg.Bind("Combat", "DamageScale", 0.15f, new ConfigDescription(
                "Collision damage: enemy health taken per Fister damage point when a launched body hits a wall, the floor or another enemy (Fister's damage is for a 200 HP brawler; 0.15 maps a full-charge punch into a wall, ~140 Fister damage, to 21).",
                new AcceptableValueRange<float>(0.01f, 1f)));
            PunchDamage = cfg.Bind("Combat", "PunchDamage", 3.5f, new ConfigDescription(
                "Direct damage of a full-charge punch on contact (ULTRAKILL health; V1's feedbacker deals 1; a Filth has 0.5, a Stray 1.5, a Schism 5). Added to the collision damage. Lighter punches deal less (see JabDamageFraction).",
                new AcceptableValueRange<float>(0f, 100f)));
            JabDamageFraction = cfg.Bind("Combat", "JabDamageFraction", 0.08f, new ConfigDescription(
                "Share of the full punch's contact damage a tap jab deals; charged punches climb from here to 1 with the square of the charge.", new AcceptableValueRange<float>(0f, 1f)));
            HeavyPunchFraction = cfg.Bind("Combat", "HeavyPunchFraction", 0.1f, new ConfigDescription(
                "Heavy enemies (Swordsmachine, Cerberus, Hideous Mass, Mindflayer, Gutterman... anything too big to launch): a full punch takes at least this share of their full health.", new AcceptableValueRange<float>(0f, 1f)));
            BossPunchFraction = cfg.Bind("Combat", "BossPunchFraction", 0f, new ConfigDescription(
                "Bosses: a full punch takes at least this share of their full health.", new AcceptableValueRange<float>(0f, 1f)));
            CriticalPunchMultiplier = cfg.Bind("Combat", "CriticalPunchMultiplier", 3f, new ConfigDescription(
                "Contact damage multiplier of the critical fist (the 7 s charge).", new AcceptableValueRange<float>(1f, 10f)));
            AirKickDamage = cfg.Bind("Combat", "AirKickDamage", 7f, new ConfigDescription(
                "Contact damage of an air kick that connects (2x a full punch; a fast kick deals up to 1.5x this; chained kicks add AirKickChainBonus each).", new AcceptableValueRange<float>(0f, 100f)));
            AirKickHeavyFraction = cfg.Bind("Combat", "AirKickHeavyFraction", 0.15f, new ConfigDescription(
                "Heavy enemies: least share of their health an air kick takes.", new AcceptableValueRange<float>(0f, 1f)));
            AirKickBossFraction = cfg.Bind("Combat", "AirKickBossFraction", 0f, new ConfigDescription(
                "Bosses: least share of their health an air kick takes.", new AcceptableValueRange<float>(0f, 1f)));
            AirKickLaunch = cfg.Bind("Combat", "AirKickLaunch", 0.6f, new ConfigDescription(
                "Air kick launch speed (x Fister's; not reduced by EnemyLaunch, and never slower than a full punch's launch).",
                new AcceptableValueRange<float>(0.1f, 3f)));
            AirKickChainBonus = cfg.Bind("Combat", "AirKickChainBonus", 1f, new ConfigDescription(
                "Air-kick chain: each consecutive air-kick hit adds this much damage. Kicks chain while John has not landed since the last kick hit, or within AirKickChainWindow seconds of it.",
                new AcceptableValueRange<float>(0f, 20f)));
            AirKickChainWindow = cfg.Bind("Combat", "AirKickChainWindow", 1.5f, new ConfigDescription(
                "Seconds after an air-kick hit within which the next kick hit still counts as a chain (even after landing).",
                new AcceptableValueRange<float>(0f, 10f)));
            AirKickChainMax = cfg.Bind("Combat", "AirKickChainMax", 5, new ConfigDescription(
                "Most chain bonuses that stack (the 6th and later kicks in a chain deal base + 5 x bonus).",
                new AcceptableValueRange<int>(0, 50)));
            BossDamageScale = cfg.Bind("Combat", "BossDamageScale", 1f, new ConfigDescription(
                "Multiplier on all of John's damage to bosses.", new AcceptableValueRange<float>(0.05f, 2f)));
            KillProtectHealth = cfg.Bind("Combat", "KillProtectHealth", 10f, new ConfigDescription(
                "Enemies with more health than this, and every boss, never take an instant kill (finisher, airborne uppercut, dive, piledriver, throw kill): they take a full punch's damage instead, and no single other hit deals more than two full punches.",
                new AcceptableValueRange<float>(0f, 1000f)));
            LiveRagdollTint = cfg.Bind("Combat", "LiveRagdollTint", true,
                "Enemies John launches or ragdolls glow orange while they are alive (as Fister tints a hard-knocked-down player); the tint goes when they get up or die.");
            HitStop = cfg.Bind("Combat", "HitStop", true, "ULTRAKILL's own hit-stop, camera kick and punch impact on every connecting punch.");
            WhiffKnockdowns = cfg.Bind("Combat", "WhiffKnockdowns", false,
                "Fister's whiff punishments: an air kick that ends on a wall or the ground, or a dive that hits nobody, knocks John down. Off by default.");
            InstantChargeOnKill = cfg.Bind("Combat", "InstantChargeOnKill", true,
                "Any kill credited to John gives the instant full charge (a port rule; in Fister only landed full punches, parries, air-kick and railing hits, connecting dives and throws do).");
            RagdollOnHit = cfg.Bind("Combat", "RagdollOnHit", true,
                "Enemies John launches, grabs or throws go limp (their own ragdoll, limbs flopping) and get back up when they settle. Enemies without a jointed rig fly as a rigid body either way.");
            SurfaceParryBuffer = cfg.Bind("Parry timing", "SurfaceParryBuffer", 0.3f, new ConfigDescription(
                "How early (seconds) a parry may be pressed before hitting a wall or the floor while ragdolled or in the air and still rebound. Fister: 0.16 (in flight), 0.25 (ragdolled).",
                new AcceptableValueRange<float>(0.05f, 1f)));
            SurfaceParryLate = cfg.Bind("Parry timing", "SurfaceParryLate", 0.1f, new ConfigDescription(
                "How late (seconds) a parry may come after hitting a wall or the floor and still rebound off it (a port addition; Fister: 0).", new AcceptableValueRange<float>(0f, 0.5f)));
            Tuning.BindAll(cfg);
            ConfigVersion = cfg.Bind("General", "ConfigVersion", 0, "Settings format version (managed by the mod; do not edit).");
            Migrate(cfg);
        }

        /// <summary>Move a value still at the old default onto the new default; leave a custom one alone.</summary>
        static void MoveToNewDefault(ConfigEntry<float> e, float oldDefault)
        {
            if (Mathf.Approximately(e.Value, oldDefault)) e.Value = (float)e.DefaultValue;
        }

        /// <summary>Values still at an old default move to the port's new defaults.
        /// Settings changed deliberately are kept.</summary>
        static void Migrate(ConfigFile cfg)
        {
            if (ConfigVersion.Value < 104)
            {
                if (Mathf.Approximately(DamageScale.Value, 0.1f)) DamageScale.Value = (float)DamageScale.DefaultValue;
                if (Mathf.Approximately(Tuning.EnemyLaunch.Value, 0.5f)) Tuning.EnemyLaunch.Value = (float)Tuning.EnemyLaunch.DefaultValue;
                MoveToNewDefault(Tuning.WallParry, 0.6f);
                MoveToNewDefault(Tuning.RailingBounce, 0.4f);
                MoveToNewDefault(Tuning.GroundParry, 0.8f);
                ConfigVersion.Value = 104;
            }
            if (ConfigVersion.Value < 105)
            {
                MoveToNewDefault(Tuning.WallParry, 0.5f);
                MoveToNewDefault(Tuning.GroundParry, 0.6f);
                ConfigVersion.Value = 105;
            }
            if (ConfigVersion.Value < 106)
            {
                DropOrphans(cfg, d => d.Section == "Parry brake" || (d.Section == "Room scale" &&
                       (d.Key == "ParryMaxSpeed" || d.Key == "ParryBrakeTime" || d.Key == "ParryDriftSpeed")));
                ConfigVersion.Value = 106;
            }
            if (ConfigVersion.Value < 110)
            {
                MoveToNewDefault(PunchDamage, 5f);
                MoveToNewDefault(HeavyPunchFraction, 0.3f);
                MoveToNewDefault(BossPunchFraction, 0.1f);
                MoveToNewDefault(AirKickDamage, 7.5f);
                MoveToNewDefault(AirKickHeavyFraction, 0.45f);
                MoveToNewDefault(AirKickBossFraction, 0.15f);
                ConfigVersion.Value = 110;
            }
        }

        /// <summary>Remove orphaned entries from the config file and save it.</summary>
        static void DropOrphans(ConfigFile cfg, Func<ConfigDefinition, bool> which)
        {
            try
            {
                var orphans = Traverse.Create(cfg).Property("OrphanedEntries").GetValue<Dictionary<ConfigDefinition, string>>();
                if (orphans == null) return;
                foreach (var k in new List<ConfigDefinition>(orphans.Keys)) if (which(k)) orphans.Remove(k);
                cfg.Save();
            }
            catch (Exception e) { FisterPlugin.Log.LogWarning("settings cleanup: " + e.Message); }
        }
    }
}
