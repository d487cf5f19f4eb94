/*
 * Tracks hostile projectiles from spawn and steers parried ones at an enemy. OnSpawn, driven by
 * the Projectile.Start postfix, lists each projectile in Live and records the nearest non-dead
 * enemy of the matching type within 40 units as its shooter. Aim, given the player's position and
 * aim after a parry, picks that shooter if it is still alive or else the nearest enemy ahead. It
 * points the projectile at that enemy and registers it in Returning. FixedTick turns each
 * returning projectile toward its target every physics step, retargeting or dropping entries whose
 * target or projectile is gone. The collections are static and shared, so Clear empties them
 * together.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BeltaLin
{
    // Remembers which enemy fired each hostile projectile, and after a parry steers the
    // projectile back toward that enemy (or toward the nearest enemy ahead).
    internal static class ParryReturn
    {
        /// <summary>
        /// Maps each projectile to the enemy credited with firing it; entries for destroyed
        /// projectiles stay until Prune runs.
        /// </summary>
        private static readonly Dictionary<Projectile, EnemyIdentifier> Shooters =
            new Dictionary<Projectile, EnemyIdentifier>();
        /// <summary>
        /// Projectiles currently steering toward a target; only Aim and FixedTick change it.
        /// </summary>
        private static readonly Dictionary<Projectile, EnemyIdentifier> Returning =
            new Dictionary<Projectile, EnemyIdentifier>();
        /// <summary>
        /// Every projectile seen at Start, friendly ones included; destroyed ones are swept out on
        /// the next spawn.
        /// </summary>
        internal static readonly List<Projectile> Live = new List<Projectile>(64);

        /// <summary>
        /// Multicast delegate: each Observe call adds a subscriber, and nothing removes one.
        /// </summary>
        private static Action<Projectile, EnemyIdentifier, string> Observed;
        internal static void Observe(Action<Projectile, EnemyIdentifier, string> a) { Observed += a; }

        internal static void OnSpawn(Projectile p)
        {
            if (p != null)
            {
                for (int i = Live.Count - 1; i >= 0; i--)
                    if (Live[i] == null) Live.RemoveAt(i);
                Live.Add(p);
            }
            if (p == null || p.friendly || p.playerBullet || MonoSingleton<EnemyTracker>.Instance == null) return;

            EnemyIdentifier best = null;
            // A 40-unit search radius, compared as squares to skip the square root.
            float bestSq = 40f * 40f;
            foreach (var e in MonoSingleton<EnemyTracker>.Instance.enemies)
            {
                // Only enemies of the projectile's safeEnemyType qualify, so a projectile is never
                // credited to an enemy of another type.
                if (e == null || e.dead || e.enemyType != p.safeEnemyType) continue;
                float d = (FisterWorld.CentreUnity(e) - p.transform.position).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = e; }
            }
            if (best != null) Shooters[p] = best;
            // Past 256 entries, keys for destroyed projectiles are removed and live ones stay.
            if (Shooters.Count > 256) Prune();
        }

        private static void Prune()
        {
            var dead = new List<Projectile>();
            foreach (var kv in Shooters)
                if (kv.Key == null) dead.Add(kv.Key);
            // Removal happens after the loop because a dictionary cannot change while it is
            // enumerated.
            foreach (var p in dead) Shooters.Remove(p);
        }

        private static bool Alive(EnemyIdentifier eid)
        {
            return eid != null && !eid.dead && eid.gameObject.activeInHierarchy;
        }

        // The nearest enemy inside a forward cone (120u, about sixty degrees either side of the
        // given direction); null if there is none.
        private static EnemyIdentifier Ahead(Vector3 from, Vector3 dir)
        {
            EnemyIdentifier best = null;
            float bestDist = 120f;
            foreach (var e in MonoSingleton<EnemyTracker>.Instance.enemies)
            {
                if (!Alive(e)) continue;
                Vector3 to = FisterWorld.CentreUnity(e) - from;
                float dist = to.magnitude;
                // The cap shrinks to the best distance found so far, so each later candidate must
                // be closer; a near-zero distance is skipped to avoid dividing by it.
                if (dist >= bestDist || dist <= 0.01f) continue;
                // With a unit dir, a dot above 0.5 means within 60 degrees; an enemy straight
                // ahead gives 1 and one at 90 degrees gives 0.
                if (Vector3.Dot(to / dist, dir) <= 0.5f) continue;
                best = e;
                bestDist = dist;
            }
            return best;
        }

        // Re-aim at the remembered shooter; a shooter that is dead or not on the field yields
        // to the nearest enemy ahead of the aim.
        internal static void Aim(Projectile p, Vector3 johnPos, Vector3 johnAim)
        {
            EnemyIdentifier remembered;
            // With no recorded shooter, remembered stays null, which Alive rejects.
            Shooters.TryGetValue(p, out remembered);
            string source = "shooter";
            EnemyIdentifier target = Alive(remembered) ? remembered : null;
            if (target == null)
            {
                target = Ahead(johnPos, johnAim);
                source = "nearest ahead of John";
            }
            // Observers hear the outcome even when no target is found, labelled "aim".
            Observed?.Invoke(p, target, target != null ? source : "aim");
            if (target == null) return;   // nothing to re-aim at: the current rotation stays
            // This snaps the rotation at once; FixedTick keeps correcting as the target moves.
            p.transform.LookAt(FisterWorld.CentreUnity(target));
            Returning[p] = target;
        }

        // The turn itself, at up to 1440 degrees a second, with the rigidbody velocity kept
        // along the projectile's forward direction.
        internal static void FixedTick()
        {
            if (Returning.Count == 0) return;
            List<Projectile> done = null;
            List<KeyValuePair<Projectile, EnemyIdentifier>> retargeted = null;
            foreach (var kv in Returning)
            {
                var p = kv.Key;
                // Destroyed projectiles are collected here and removed after the loop.
                if (p == null) { (done ?? (done = new List<Projectile>())).Add(p); continue; }
                var target = kv.Value;

                if (!Alive(target))
                {
                    // The target died mid-flight: aim at the nearest enemy ahead, or fly on.
                    var next = Ahead(p.transform.position, p.transform.forward);
                    (retargeted ?? (retargeted = new List<KeyValuePair<Projectile, EnemyIdentifier>>()))
                        .Add(new KeyValuePair<Projectile, EnemyIdentifier>(p, next));
                    Observed?.Invoke(p, next, next != null ? "retarget: nearest ahead" : "retarget: straight on");
                    continue;
                }
                Vector3 to = FisterWorld.CentreUnity(target) - p.transform.position;
                if (to.sqrMagnitude > 0.01f)
                {
                    p.transform.rotation = Quaternion.RotateTowards(p.transform.rotation,
                        Quaternion.LookRotation(to), 1440f * Time.fixedDeltaTime);
                    var rb = p.GetComponent<Rigidbody>();
                    // The velocity is rewritten each tick so the body follows the new heading at
                    // the projectile's own speed; a projectile whose speed is zero or less keeps
                    // its velocity.
                    if (rb != null && p.speed > 0f) rb.velocity = p.transform.forward * p.speed;
                }
            }
            if (done != null) foreach (var p in done) Returning.Remove(p);
            if (retargeted != null)
                foreach (var kv in retargeted)
                {
                    // A null target ends steering, and the projectile keeps its current heading.
                    if (kv.Value != null) Returning[kv.Key] = kv.Value;
                    else Returning.Remove(kv.Key);
                }
        }

        internal static void Clear()
        {
            // Empties all three collections at once; subscribers added through Observe are kept.
            Live.Clear(); Shooters.Clear(); Returning.Clear();
        }
    }

    [HarmonyPatch(typeof(Projectile), "Start")]
    internal static class ProjectileSpawnPatch
    {
        private static void Postfix(Projectile __instance)
        {
            ParryReturn.OnSpawn(__instance);
        }
    }
}
