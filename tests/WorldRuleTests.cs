/*
 * Checks FisterWorld's damage, kill, launch and impact rules, ParryReturn's choice of target,
 * LimpRig's bone capture, FisterCamera's distance and Tuning's travel multipliers, on the plug-in
 * running in a scripted Level. Arena spawns the enemies in the order given in its comment, so
 * Level.Enemies indices 0 to 5 match it; Arena_ appends further commands, so an extra enemy
 * becomes index 6. Results are read back from enemy health, FisterWorld.Victims, the style HUD,
 * the time controller and the lines the level logs.
 */
using System.IO;
using System.Linq;
using BeltaLin.Core;
using BeltaLin.Example;
using UnityEngine;
using Xunit;
using Vec3 = BeltaLin.Core.Vec3;

namespace BeltaLin.Tests
{
    // FisterWorld's damage, kill-protection and launch rules, ParryReturn's aim, the camera's distance and
    // the travel multipliers, on the plug-in loaded in a level.
    public class WorldRuleTests
    {
        // 0 light, 1 light but over KillProtectHealth, 2 heavy, 3 boss, 4 a spider (never launched), 5 a drone.
        const string Arena = @"scene T
box 0 -0.5 0 100 1 100
player 0 1.5 -20
enemy Filth 0 1 5 5
enemy Filth 3 1 5 20
enemy Cerberus 6 1 5 200 heavy
enemy Cerberus 9 1 5 100 boss
enemy Spider 12 1 5 100
enemy Drone 15 4 5 5 flying
wait 0.05
";

        static Level Arena_(string more = "")
        {
            Level level = Level.Start(TextWriter.Null);
            level.Run(Arena + more);
            return level;
        }

        /// <summary>
        /// Returns the enemy's current health as FisterWorld reports it.
        /// </summary>
        static float Hp(EnemyIdentifier e) { return FisterWorld.Health(e); }

        [Fact]
        public void DamageIsScaledAndCappedOnProtectedEnemiesAndBosses()
        {
            // The extra Filth at index 6 has 10 health, and the boss damage scale is set to 0.5.
            Level level = Arena_("set BossDamageScale 0.5\nenemy Filth 20 1 5 10\nwait 0.05");
            var e = level.Enemies;
            Assert.Equal(new[] { false, true, true, true, true }, new[] { 0, 1, 2, 3, 4 }.Select(i => FisterWorld.IsKillProtected(e[i])));
            // Filth#1 has 20 health and is protected; Filth#6 has 10 and is not. Protection
            // therefore starts above 10.
            Assert.False(FisterWorld.IsKillProtected(e[6]));                 // exactly at the limit
            FisterWorld.Damage(e[0], 10f);
            // 10 x 0.15 = 1.5 off 5 leaves 3.5.
            Assert.Equal(3.5f, Hp(e[0]), 3);                                 // x DamageScale 0.15
            FisterWorld.Damage(e[0], 0f);
            Assert.Equal(3.5f, Hp(e[0]), 3);
            FisterWorld.Damage(e[1], 1000f);
            // 20 falls to 13: the loss is 7.
            Assert.Equal(13f, Hp(e[1]), 3);                                  // capped at two full punches
            FisterWorld.Damage(e[3], 1000f);
            // The boss loses 3.5: the 7 cap halved by BossDamageScale.
            Assert.Equal(96.5f, Hp(e[3]), 3);                                // and halved on a boss
            // An instant kill only chips a protected enemy; a boss bar alone protects.
            FisterWorld.Kill(e[1]);
            // A kill on a protected enemy takes 3.5 (13 to 9.5) and leaves it alive.
            Assert.Equal(9.5f, Hp(e[1]), 3);
            Assert.False(e[1].dead);
            e[0].gameObject.AddComponent<BossHealthBar>();
            Assert.True(FisterWorld.IsKillProtected(e[0]));
            FisterWorld.Kill(e[6]);
            Assert.True(e[6].dead);
            Assert.Contains("kill: Filth#6", level.Lines);
            FisterWorld.Damage(e[6], 10f);
            // Damage to an enemy already dead logs no second kill line.
            Assert.Equal(1, level.Lines.Count(l => l.StartsWith("kill:")));
        }

        [Fact]
        public void PunchContactFollowsChargeSizeCriticalAndBossesAndStylesTheHit()
        {
            Level level = Arena_("set BossDamageScale 0.5\nenemy Filth 20 1 5 100\nwait 0.05");
            var e = level.Enemies;
            // 100 health, so no cap applies and the returned damage is taken in full; DamageScale
            // does not reduce it.
            EnemyIdentifier big = e[6];                      // launchable: the flat punch damage only
            var hud = MonoSingleton<StyleHUD>.Instance;
            var tc = MonoSingleton<TimeController>.Instance;
            // The asserted values fit PunchDamage 3.5 x (0.08 + 0.92 x charge²), with charge
            // capped at 1. At charge 0 that is 0.28; at 0.5 it is 3.5 x (0.08 + 0.23) = 1.085; at
            // 2 it is the full 3.5. A critical hit at full charge gives triple, 10.5.
            Assert.Equal(0.28f, FisterWorld.PunchContact(big, 0f, false), 3);        // the jab fraction
            Assert.Equal("beltalin.jab", hud.awarded.Last());
            Assert.Equal(1.085f, FisterWorld.PunchContact(big, 0.5f, false), 3);     // squared charge
            Assert.Equal("beltalin.punch", hud.awarded.Last());
            // A normal punch sets a 0.06 s hit stop and a critical one 0.2 s.
            Assert.Equal(0.06f, tc.lastHitStop, 3);
            Assert.Equal(3.5f, FisterWorld.PunchContact(big, 2f, false), 3);
            Assert.Equal("beltalin.haymaker", hud.awarded.Last());
            Assert.Equal(10.5f, FisterWorld.PunchContact(big, 1f, true), 3);
            Assert.EndsWith(".criticalpunch", hud.awarded.Last());           // the game's own style id
            Assert.Equal(0.2f, tc.lastHitStop, 3);
            Assert.Equal(100f - 0.28f - 1.085f - 3.5f - 10.5f, Hp(big), 2);
            Assert.Equal(20f, FisterWorld.PunchContact(e[2], 1f, false), 3);         // heavy: a tenth of 200
            Assert.Equal(10f, FisterWorld.PunchContact(e[4], 1f, false), 3);         // unlaunchable counts as heavy
            // 3.5 halved by BossDamageScale 0.5. With BossPunchFraction 0.2 the boss instead takes
            // 100 x 0.2 x 0.5 = 10.
            Assert.Equal(1.75f, FisterWorld.PunchContact(e[3], 1f, false), 3);       // boss: flat, halved
            level.Run("set BossPunchFraction 0.2\nset HitStop false");
            tc.lastHitStop = -1f;
            Assert.Equal(10f, FisterWorld.PunchContact(e[3], 1f, false), 3);
            // With HitStop off, the time controller's field keeps the -1 placed there.
            Assert.Equal(-1f, tc.lastHitStop);
            Assert.Equal("beltalin.haymaker", hud.awarded.Last());                   // style even without the hit stop
            FisterWorld.PunchContact(e[0], 1f, true);
            Assert.True(e[0].dead);
            // A dead enemy takes 0 from a punch.
            Assert.Equal(0f, FisterWorld.PunchContact(e[0], 1f, false));
        }

        [Fact]
        public void AirKickContactClampsItsScaleAndCapsTheChain()
        {
            Level level = Arena_("set BossDamageScale 0.5\nenemy Filth 20 1 5 100\nwait 0.05");
            var e = level.Enemies;
            // The base is 7, and the scale is held between 1 and 1.5: 0.5 still gives 7, 2 gives
            // 10.5. Each chain step past the first adds 1 (3 gives 9), up to five (20 gives 12).
            Assert.Equal(7f, FisterWorld.AirKickContact(e[6], 0.5f, 1), 3);      // a slow kick still deals the base
            Assert.Equal(10.5f, FisterWorld.AirKickContact(e[6], 2f, 1), 3);
            Assert.Equal(9f, FisterWorld.AirKickContact(e[6], 1f, 3), 3);
            Assert.Equal(12f, FisterWorld.AirKickContact(e[6], 1f, 20), 3);      // at most five bonuses
            // The heavy takes 200 x 0.1 = 20, times 1.5. The boss takes the base 7 halved.
            Assert.Equal(30f, FisterWorld.AirKickContact(e[2], 1f, 1), 3);
            Assert.Equal(3.5f, FisterWorld.AirKickContact(e[3], 1f, 1), 3);
            Assert.Contains(level.Lines, l => l.StartsWith("contact: Filth#6 damage 7.00 strength -1.00"));
        }

        [Fact]
        public void OnlyLiveOrdinaryBodiesCanBeLaunchedAndTheRestAreHeavy()
        {
            Level level = Arena_("enemy Filth 20 1 5 5\nwait 0.05");
            var e = level.Enemies;
            // Index by index: the boss and the spider cannot be launched; the heavy Cerberus can,
            // though it counts as heavy, and so do the drone and the light Filths.
            Assert.Equal(new[] { true, true, true, false, false, true }, e.Take(6).Select(FisterWorld.CanLaunch));
            Assert.Equal(new[] { false, false, true, true, true, false }, e.Take(6).Select(FisterWorld.IsHeavy));
            e[6].GetComponent<Enemy>().isStatue = true;
            Assert.False(FisterWorld.CanLaunch(e[6]));
            FisterWorld.Kill(e[0]);
            FisterWorld.Kill(e[5]);
            Assert.False(FisterWorld.CanLaunch(e[0]) || FisterWorld.CanLaunch(e[5]));
        }

        [Fact]
        public void LaunchCarriesWithALimpThatOnlyGrowsAndUnlaunchableBodiesTakeCappedImpacts()
        {
            Level level = Arena_();
            var e = level.Enemies;
            // EnemyLaunch 0.9 makes the speed 9. Limp then starts as 0.5 + 9 x 0.12 = 1.58.
            FisterWorld.Launch(e[0], new Vec3(10f, 0f, 0f), 0f, 0f);
            Assert.Contains("launch: Filth#0 vel (9, 0, 0)", level.Lines);          // x EnemyLaunch 0.9
            Assert.Equal(0.5f + 9f * 0.12f, FisterWorld.Victims[e[0]].limp, 3);
            // This unscaled launch of 1 would give 0.62, so limp stays at 1.58 while the third
            // argument sets a hard knockdown of 1.
            FisterWorld.Launch(e[0], new Vec3(1f, 0f, 0f), 1f, 0f, roomScaled: false);
            Assert.Equal(1.58f, FisterWorld.Victims[e[0]].limp, 3);
            Assert.Equal(1f, FisterWorld.Victims[e[0]].hardKnockdown);
            // 100 x 0.9 = 90 would give 11.3 of limp, which is capped at 4.
            FisterWorld.Launch(e[0], new Vec3(0f, 100f, 0f), 0f, 0f);
            Assert.Equal(4f, FisterWorld.Victims[e[0]].limp, 3);
            // The fourth argument sets limp directly: 2.5 beats the 1.1 that a speed of 5 would
            // give.
            FisterWorld.Launch(e[5], new Vec3(0f, 0f, 5f), 0f, 2.5f, roomScaled: false);
            Assert.Equal(2.5f, FisterWorld.Victims[e[5]].limp);

            // The spider stands in: (speed - 3)^1.5 x 0.625, nothing at 3 or less, at most
            // max health x 0.1 x 0.5 once scaled; a boss's share is BossPunchFraction (0), so 0.5.
            EnemyIdentifier spider = e[4];
            FisterWorld.Launch(spider, new Vec3(3f, 0f, 0f), 0f, 0f, roomScaled: false);
            Assert.Equal(100f, Hp(spider));
            FisterWorld.Launch(spider, new Vec3(7f, 0f, 0f), 0f, 0f, roomScaled: false);
            // A speed of 7 gives (7 - 3)^1.5 x 0.625 = 5, which DamageScale 0.15 cuts to 0.75.
            Assert.Equal(100f - 5f * 0.15f, Hp(spider), 3);
            Assert.False(FisterWorld.Victims.ContainsKey(spider));
            FisterWorld.Launch(spider, new Vec3(50f, 0f, 0f), 0f, 0f, roomScaled: false);
            // Speed 50 would give far more, but the cap is 100 x 0.1 x 0.5 = 5.
            Assert.Equal(99.25f - 5f, Hp(spider), 3);
            FisterWorld.Launch(e[3], new Vec3(50f, 0f, 0f), 0f, 0f, roomScaled: false);
            Assert.Equal(99.5f, Hp(e[3]), 3);
            // Right after a punch contact on the same body the impact deals nothing more.
            FisterWorld.PunchContact(spider, 1f, false);
            float after = Hp(spider);
            FisterWorld.Launch(spider, new Vec3(50f, 0f, 0f), 0f, 0f, roomScaled: false);
            Assert.Equal(after, Hp(spider));
        }

        [Fact]
        public void AParriedShotTurnsToItsShooterElseToTheNearestEnemyAheadElseKeepsItsCourse()
        {
            Level level = Level.Start(TextWriter.Null);
            level.Run(@"scene T
box 0 -0.5 0 100 1 100
player 0 1.5 0
enemy Stray 0 1 -30 1
enemy Filth 0 1 10 1
enemy Filth 0 1 20 1
enemy Filth 8 1 4 1        # nearest, but 63 degrees off the aim
enemy Filth 0 1 -5 1       # behind
wait 0.05
shoot 0
wait 0.02");
            Projectile p = level.Projectiles[0];
            var john = new Vector3(0f, 2.9f, 0f);
            // The arguments are the projectile, John's position and his aim direction. Each call
            // logs one "return:" line naming the chosen target.
            ParryReturn.Aim(p, john, Vector3.forward);
            Assert.Equal("return: Shot#0 -> Stray#0 (shooter)", level.Lines.Last());
            FisterWorld.Kill(level.Enemies[0]);
            ParryReturn.Aim(p, john, Vector3.forward);
            // Filth#1 at z 10 wins over Filth#2 further ahead. The Filth at (8, 1, 4) lies about
            // 63 degrees off the aim and the one at z -5 is behind, so neither counts as ahead.
            Assert.Equal("return: Shot#0 -> Filth#1 (nearest ahead of John)", level.Lines.Last());
            Vector3 to = (FisterWorld.CentreUnity(level.Enemies[1]) - p.transform.position).normalized;
            Assert.True(Vector3.Dot(p.transform.forward, to) > 0.999f);
            Quaternion before = p.transform.rotation;
            // Aiming left, no enemy is ahead, so the shot keeps its rotation.
            ParryReturn.Aim(p, john, Vector3.left);
            Assert.Equal("return: Shot#0 -> none (aim)", level.Lines.Last());
            Assert.Equal(before, p.transform.rotation);
        }

        [Fact]
        public void LimpRigTakesTheBonesHangingFromAnUnjointedPelvisAndGivesThemBack()
        {
            Level.Start(TextWriter.Null);
            Rigidbody Body(string name, Component parent, Rigidbody link)
            {
                // Every bone starts kinematic and without gravity; a joint, when given, connects
                // the bone to link.
                var b = new GameObject(name).AddComponent<Rigidbody>();
                if (parent != null) b.transform.SetParent(parent.transform, false);
                b.isKinematic = true;
                b.useGravity = false;
                if (link != null) b.gameObject.AddComponent<Joint>().connectedBody = link;
                return b;
            }
            Rigidbody root = Body("Root", null, null), pelvis = Body("Pelvis", root, null);
            var anim = root.gameObject.AddComponent<Animator>();
            Rigidbody spine = Body("Spine", pelvis, pelvis), leg = Body("Leg", pelvis, pelvis);
            // More bones hang from the spine, but a jointed body is never the pelvis; a joint onto the root is left out.
            var arms = Enumerable.Range(0, 3).Select(i => Body("Arm" + i, spine, spine)).ToList();
            Body("Tail", root, root);
            // The captured bones are Spine, Leg and three arms, with the unjointed Pelvis as root;
            // Tail joins the root and is left out.
            LimpRig rig = LimpRig.For(null, root);
            Assert.Equal("5 bones, root Pelvis", LimpRig.Describe(rig));
            pelvis.transform.localRotation = Quaternion.Euler(0f, 30f, 0f);
            // Entering turns the animator off and makes the bones dynamic with gravity.
            rig.Enter(Vector3.forward);
            Assert.False(anim.enabled || leg.isKinematic || !arms[2].useGravity);
            rig.Tick(new Vector3(10f, 0f, 0f), false, 1f);
            rig.Exit();
            // Exit restores the animator and kinematic, gravity-free bones, zeroes velocity, and
            // puts back the pelvis's 30-degree local rotation from before Enter.
            Assert.True(anim.enabled && leg.isKinematic && !arms[2].useGravity && spine.velocity == Vector3.zero);
            Assert.True(Quaternion.Angle(pelvis.transform.localRotation, Quaternion.Euler(0f, 30f, 0f)) < 0.01f);

            // Four joints, but one onto the root: three bones are too few.
            Rigidbody root2 = Body("Root2", null, null), pelvis2 = Body("Pelvis2", root2, null);
            for (int i = 0; i < 3; i++) Body("Leg" + i, pelvis2, pelvis2);
            Body("Tail2", root2, root2);
            Assert.Null(LimpRig.For(null, root2));
        }

        [Fact]
        public void CameraDistanceFollowsTheLensWithinFourToTwelve()
        {
            // The values fit 6.5 / tan(fov / 2) held to 4 to 12. 90 gives 6.5 and 60 gives 11.258;
            // 30 would give 24.3 and 150 would give 1.74, so those are clamped.
            Assert.Equal(11.258f, FisterCamera.DistanceFor(60f), 2);
            Assert.Equal(6.5f, FisterCamera.DistanceFor(90f), 3);
            Assert.Equal(12f, FisterCamera.DistanceFor(30f));
            Assert.Equal(4f, FisterCamera.DistanceFor(150f));
        }

        [Fact]
        public void TravelScaleFollowsTheMoveWithTheDashBeforeTheSprint()
        {
            Level.Start(TextWriter.Null);
            var sim = new Sim();
            var input = new BeltaLin.Core.Input();
            var env = new SimEnvironment { groundSupport = true };
            void Run(int n) { for (int i = 0; i < n; i++) sim.Tick(input, env); }
            // Both settings are shared across tests, so they are restored in finally.
            float old = Tuning.Sprint.Value, rag = Tuning.Ragdoll.Value;
            try
            {
                Tuning.Sprint.Value = 1.4f;
                Tuning.Ragdoll.Value = 1.3f;
                Assert.Equal(1f, Tuning.TravelScale(sim));
                input.charging = true;
                // 421 ticks is just past 7 s of charging on the ground, which is the charged
                // sprint.
                Run(421);
                Assert.Equal(1.4f, Tuning.TravelScale(sim));            // the charged sprint on the ground
                input.charging = false;
                Run(1);
                // Releasing starts the critical dash; its 0.7 applies while the sprint timer still
                // runs.
                Assert.Equal(0.7f, Tuning.TravelScale(sim));            // critical dash, sprint timer still running
                Run(30);
                input.railingChargeIntent = input.charging = true;
                Run(120);
                input.charging = false;
                Run(1);
                // A railing dash gives 0.5, and its mega boost 0.375.
                Assert.Equal(0.5f, Tuning.TravelScale(sim));
                input.charging = true;
                Run(1);
                Assert.Equal(0.375f, Tuning.TravelScale(sim), 4);
                sim.EnterRagdoll(1f, false);
                Assert.Equal(1.3f, Tuning.TravelScale(sim));
                env.groundSupport = false;
                input.charging = input.railingChargeIntent = false;
                // 70 airborne ticks let the moves above end before a 61-tick charge releases into
                // an air kick, which gives 0.45.
                Run(70);
                input.charging = true;
                Run(61);
                input.charging = false;
                Run(1);
                Assert.Equal(0.45f, Tuning.TravelScale(sim));
            }
            finally
            {
                Tuning.Sprint.Value = old;
                Tuning.Ragdoll.Value = rag;
            }
        }
    }
}
