/*
 * Harmony prefixes that reroute harm to the player while FisterMode is active. Projectile and
 * melee hits are parried or blocked; otherwise their direction is stored in
 * Defense.pendingDirection for the GetHurt prefix, which turns the hit into knockback on the Sim.
 * Two more prefixes disable the game's launch and slamdown in this mode.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using BeltaLin.Core;

namespace BeltaLin
{
    [HarmonyPatch(typeof(Projectile), "Collided")]
    internal static class ProjectileParryPatch
    {
        static bool Prefix(Projectile __instance, Collider other)
        {
            // Returning true runs the original collision; friendly shots, ones already hitting the
            // player and non-player colliders pass through untouched.
            if (!FisterMode.Active || __instance.friendly || __instance.hittingPlayer || !other.gameObject.CompareTag("Player")) { return true; }
            if (Defense.Parrying && !__instance.unparryable && !__instance.undeflectable)
            {
                // Parried: send the projectile back along the player's view.
                Defense.ParryProjectile(__instance);
                Defense.MarkParry();
                return false;
            }
            // Swallowed without damage: invulnerability, or a parry against an unparryable or
            // undeflectable shot.
            if (Defense.Invulnerable || Defense.Parrying) { return false; }
            // Remember the shot's direction so the hurt patch knocks the player
            // along it.
            Rigidbody rb = __instance.GetComponent<Rigidbody>();
            Defense.pendingDirection = rb != null && rb.velocity.sqrMagnitude > 0.01f ? rb.velocity.normalized : __instance.transform.forward;
            return true;
        }
    }

    [HarmonyPatch(typeof(SwingCheck2), "CheckCollision")]
    internal static class MeleeParryPatch
    {
        static bool Prefix(SwingCheck2 __instance, Collider other)
        {
            // A collider already in hitColliders was handled this swing; adding it below keeps a
            // parried swing from hitting again.
            if (!FisterMode.Active || !other.gameObject.CompareTag("Player") || __instance.hitColliders.Contains(other)) { return true; }
            if (Defense.Parrying)
            {
                __instance.hitColliders.Add(other);
                EnemyIdentifier eid = __instance.eid;
                Defense.Counter(eid, __instance.transform.forward);
                MonoSingleton<NewMovement>.Instance.Parry(eid, "");
                Defense.MarkParry();
                return false;
            }
            if (Defense.Invulnerable) { return false; }
            Defense.pendingDirection = __instance.transform.forward;
            return true;
        }
    }

    [HarmonyPatch(typeof(NewMovement), "GetHurt")]
    internal static class GetHurtPatch
    {
        static bool Prefix(NewMovement __instance, int damage, bool invincible, bool instablack, bool ignoreInvincibility)
        {
            if (!FisterMode.Active || SelfDamageGuard.Active || __instance.dead) { return true; }
            // Instakills pass through parry and invulnerability.
            bool instakill = instablack || damage >= 999;
            if (!instakill && (Defense.Parrying || Defense.Invulnerable))
            {
                if (Defense.Parrying) { Defense.MarkParry(); }
                Defense.pendingDirection = null;
                return false;
            }
            // Knockback is skipped only when invincible is set, the player is on layer 15 and
            // ignoreInvincibility is false.
            if (damage > 0 && !instakill && (!invincible || __instance.gameObject.layer != 15 || ignoreInvincibility))
            {
                // Severity reaches 1 at 25 damage. Example: 10 damage gives 0.4 and a horizontal
                // knock of 2 + 1.6 = 3.6, with z then forced to 1.
                float sev = Mathf.Clamp01(damage * 2f / 50f);
                Vector3 dir = Defense.pendingDirection ?? -__instance.transform.forward;
                Vec3 knock = Units.DirToSim(new Vector3(dir.x, 0f, dir.z).normalized).Mul(2f + 4f * sev);
                knock.z = 1f;
                Defense.Sim.OnHitByAttack(sev, knock);
            }
            // Cleared on every path so a stored direction cannot carry into a later hit; returning
            // true still lets the game apply the damage.
            Defense.pendingDirection = null;
            return true;
        }
    }

    [HarmonyPatch(typeof(NewMovement), "LaunchFromPoint")]
    internal static class NoLaunchFromPoint
    {
        static bool Prefix() { return !FisterMode.Active; }
    }

    [HarmonyPatch(typeof(NewMovement), "Slamdown")]
    internal static class NoSlamdown
    {
        static bool Prefix() { return !FisterMode.Active; }
    }
}
