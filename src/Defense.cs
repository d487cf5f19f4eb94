using System;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using BeltaLin.Core;

namespace BeltaLin
{
    /// <summary>Parry and invulnerability state for the patches through which
    /// enemies hurt the player, plus projectile returns and melee counters.</summary>
    internal static class Defense
    {
        /// <summary>
        /// Set by the intercept patches and cleared by GetHurtPatch on every path it handles.
        /// </summary>
        internal static Vector3? pendingDirection;
        internal static Sim Sim { get { return FisterController.Instance?.player.sim; } }
        internal static bool Parrying { get { return FisterMode.Active && Sim != null && Sim.IsParrying(); } }
        internal static bool Invulnerable { get { return FisterMode.Active && Sim != null && Sim.IsInvulnerable(); } }

        /// <summary>
        /// Reached only after Parrying was true, which ensures the controller and Sim exist.
        /// </summary>
        internal static void MarkParry()
        {
            Sim.MarkParrySuccessful(ParryKind.Aerial);
            FisterController.Instance.player.combat.HandleEvents(MonoSingleton<NewMovement>.Instance);
        }

        /// <summary>Parry an incoming projectile: through the game's current punch
        /// when there is one, otherwise by turning it friendly and faster by hand.
        /// Either way it is then aimed along the player's view.</summary>
        internal static void ParryProjectile(Projectile p)
        {
            Punch punch = MonoSingleton<FistControl>.Instance != null ? MonoSingleton<FistControl>.Instance.currentPunch : null;
            if (punch != null)
            {
                if (punch.fc == null) punch.fc = MonoSingleton<FistControl>.Instance;
                if (punch.anim == null) punch.anim = punch.GetComponent<Animator>();
                punch.ParryProjectile(p);
            }
            else
            {
                p.friendly = true;
                p.parried = true;
                p.homingType = HomingType.None;
                // Hand-made return: double speed with a floor of 100, so 30 becomes 100 and 80
                // becomes 160.
                p.speed = Mathf.Max(p.speed * 2f, 100f);
                MonoSingleton<NewMovement>.Instance.Parry(null, "");
            }
            // Aim it along the player's view, from a little above the feet.
            var nm = MonoSingleton<NewMovement>.Instance;
            var cc = nm.cc;
            var forward = Quaternion.Euler(-cc.rotationX, cc.rotationY, 0f) * Vector3.forward;
            // Fired from 1.4 above the player's transform position.
            ParryReturn.Aim(p, nm.transform.position + Vector3.up * 1.4f, forward);
        }

        /// <summary>
        /// Launches the attacker away from the player in the sim plane, with a fixed upward part of
        /// 0.3 before renormalising.
        /// </summary>
        internal static void Counter(EnemyIdentifier eid, Vector3 attackForward)
        {
            if (eid == null || eid.dead) { return; }
            Vec3 away = FisterWorld.BodyCentre(eid).Sub(Units.BodyCentreFromFeet(FisterPlayer.Feet(MonoSingleton<NewMovement>.Instance)));
            Vec3 dir = new Vec3(away.x, away.y, 0f).Normalized();
            // A result shorter than 0.5 is treated as no usable direction, for when the two bodies
            // coincide. The reversed attack direction is used instead.
            if (dir.Length() < 0.5f) { dir = Units.DirToSim(-attackForward); }
            dir.z = 0.3f;
            // The launch speed is 60.
            FisterWorld.Launch(eid, dir.Normalized().Mul(60f), 2f, 3f, true, false);
        }
    }

}
