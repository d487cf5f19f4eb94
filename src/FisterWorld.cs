using System;
using System.Collections.Generic;
using System.Reflection;
using BeltaLin.Core;
using UnityEngine;

namespace BeltaLin
{
    internal static class FisterWorld
    {
        /// <summary>
        /// Per-enemy carry state. The saved fields hold what Take overrode so that Release can put
        /// it back, and the timers count down once per fixed tick in TickVictim.
        /// </summary>
        internal sealed class Victim
        {
            internal EnemyIdentifier eid;
            internal Enemy enemy;
            internal Drone drone;
            internal Rigidbody rb;
            internal Vec3 vel = new Vec3();
            /// <summary>
            /// The Unity velocity written on the previous tick. Comparing it with the rigidbody's
            /// current velocity is how collisions are detected.
            /// </summary>
            internal Vector3 lastSet;
            /// <summary>
            /// Launch clears this so that the first tick after a launch does not read the launch's
            /// own velocity change as an impact.
            /// </summary>
            internal bool hasLastSet;
            internal float limp;              // seconds left limp
            internal float hardKnockdown;     // seconds left knocked down hard
            /// <summary>
            /// Set to 0.15 s after each collision hit and to at least 0.1 s on launch, so one crash
            /// deals damage only once.
            /// </summary>
            internal float damageCooldown;
            /// <summary>
            /// Set to 0.5 s after each bowl, so a fast body knocks over at most one enemy per half
            /// second.
            /// </summary>
            internal float bowlCooldown;
            /// <summary>
            /// Seconds spent resting on the floor. Once this passes 0.4 s, the body is released.
            /// </summary>
            internal float settle;
            /// <summary>
            /// Seconds since the body was taken. After 20 s, a body that is not grabbed is released
            /// whatever its state.
            /// </summary>
            internal float age;
            /// <summary>
            /// A grabbed body does not bowl, takes no collision damage, gets no gravity, and is
            /// never released by settling or by age.
            /// </summary>
            internal bool grabbed;
            internal bool dead;
            internal bool thrown;
            /// <summary>
            /// Rigidbody position at launch. A thrown body's horizontal distance from here is
            /// checked against ThrowMaxTravel.
            /// </summary>
            internal Vector3 throwStart;
            internal float deadTime;

            /// <summary>
            /// For enemies, Release restores the brakes, script, fall-damage and collision
            /// settings. Kinematic and gravity are restored from saved values only for drones; a
            /// living enemy instead gets gravity switched on.
            /// </summary>
            internal bool savedScriptEnabled;
            internal bool savedNoFallDamage;
            internal bool savedKinematic;
            internal bool savedGravity;
            internal bool savedBrakes;
            internal CollisionDetectionMode savedCollision;
            /// <summary>
            /// The enemy's behaviour script, disabled for as long as the carry lasts.
            /// </summary>
            internal Behaviour script;
            /// <summary>
            /// Optional limp rig. It stays null for drones, when RagdollOnHit is off, or when
            /// creating it threw.
            /// </summary>
            internal LimpRig rig;
            /// <summary>
            /// Renderers collected through LiveTint when the body is taken; null if collecting them
            /// threw.
            /// </summary>
            internal Renderer[] tintRenderers;
        }

        /// <summary>
        /// An enemy is carried exactly while it has an entry here. Take is the only place that adds
        /// entries; Release and TickVictim remove them.
        /// </summary>
        internal static readonly Dictionary<EnemyIdentifier, Victim> Victims = new Dictionary<EnemyIdentifier, Victim>();
        /// <summary>
        /// Matched against the runtime type name of the enemy's script in CanLaunch.
        /// </summary>
        private static readonly HashSet<string> NoLaunchScripts = new HashSet<string>
        {
            // Scripted set pieces and bosses: drag/push only, never physics ownership.
            "SwordsMachine", "Mass", "MaliciousFace", "Gutterman", "Guttertank", "Minotaur", "Sisyphus",
            "Ferryman", "Mindflayer", "MinosPrime", "SisyphusPrime", "Gabriel", "GabrielSecond",
            "GabrielBase", "V2", "StatueBoss", "MinosBoss", "LeviathanController", "Power",
            "Deathcatcher", "Geryon", "FleshPrison", "Turret", "Idol",
        };
        /// <summary>
        /// CanThrow additionally requires that the enemy is not a bigEnemy and is either already
        /// carried or launchable.
        /// </summary>
        internal static readonly HashSet<EnemyType> Throwable = new HashSet<EnemyType>
        {
            EnemyType.Mannequin, EnemyType.V2, EnemyType.V2Second, EnemyType.Statue, EnemyType.Streetcleaner,
            EnemyType.Cerberus, EnemyType.Drone, EnemyType.Filth, EnemyType.Swordsmachine, EnemyType.Turret,
            EnemyType.Stray, EnemyType.Enrager,
        };

        /// <summary>
        /// A dead body being flung: vel is in Unity units per second and is forced onto every
        /// non-kinematic child rigidbody once per tick while frames lasts.
        /// </summary>
        private sealed class Corpse
        {
            internal EnemyIdentifier eid;
            internal Vector3 vel;
            internal int frames;
        }
        private static readonly List<Corpse> Corpses = new List<Corpse>();

        internal static float DamageScale => FisterConfig.DamageScale.Value;

        /// <summary>
        /// Written to eid.hitter just before every DeliverDamage call in Deliver.
        /// </summary>
        internal const string Hitter = "heavypunch";

        /// <summary>
        /// A spider's Enemy component lives on its spider sub-object; for every other type it sits
        /// on the identifier's own object. Returns null when neither is found.
        /// </summary>
        internal static Enemy EnemyOf(EnemyIdentifier eid)
        {
            if (eid == null) return null;
            if (eid.enemyType == EnemyType.Spider && eid.spider != null) return eid.spider.spider;
            return eid.GetComponent<Enemy>();
        }

        /// <summary>
        /// An inactive enemy is never a target. A dead one stays a target only while it is carried
        /// and its victim is not yet marked dead, which keeps a body killed mid-carry in play until
        /// TickVictim notices the death.
        /// </summary>
        internal static bool IsTarget(EnemyIdentifier eid)
        {
            if (eid == null || !eid.gameObject.activeInHierarchy) return false;
            if (eid.dead) return Victims.TryGetValue(eid, out Victim v) && !v.dead;
            return true;
        }

        // World-space centre in Unity units.
        internal static Vector3 CentreUnity(EnemyIdentifier eid)
        {
            // Tried in order: the Enemy's traveller position (a throw there falls through), then
            // the drone rigidbody, then the identifier's centre transform, and finally its own
            // transform.
            Enemy e = EnemyOf(eid);
            if (e != null) { try { return e.travellerPosition; } catch (Exception) { } }
            if (eid.drone != null && eid.drone.rb != null) return eid.drone.rb.position;
            Transform center = eid.GetCenter();
            return center != null ? center.position : eid.transform.position;
        }

        // World-space centre in FISTER units (what every ray and bounds check uses)
        internal static Vec3 BodyCentre(EnemyIdentifier eid)
        {
            return Units.PosToSim(CentreUnity(eid));
        }

        // Nearest point on the enemy's OWN geometry, in fister units, rather than
        // its centre. The collider set is cached per enemy — GetComponentsInChildren
        // each tick would be per-frame garbage.
        private static readonly Dictionary<EnemyIdentifier, Collider[]> colliderCache =
            new Dictionary<EnemyIdentifier, Collider[]>();

        /// <summary>
        /// Starts from the centre as the best candidate; any collider point closer to the query
        /// point replaces it. Cached entries that are null are looked up again.
        /// </summary>
        internal static Vec3 NearestBodyPoint(EnemyIdentifier eid, Vec3 fromSim)
        {
            Vector3 from = Units.PosToUnity(fromSim);
            Vector3 best = CentreUnity(eid);
            float bestSq = (best - from).sqrMagnitude;
            if (!colliderCache.TryGetValue(eid, out Collider[] cols) || cols == null)
            {
                // The whole cache is dropped once it holds more than 64 enemies, which bounds the
                // entries left behind by enemies that no longer exist.
                if (colliderCache.Count > 64) colliderCache.Clear();
                cols = eid.GetComponentsInChildren<Collider>();
                colliderCache[eid] = cols;
            }
            foreach (Collider c in cols)
            {
                if (c == null || !c.enabled) continue;
                // Non-convex mesh colliders are skipped, so the result falls back to the centre or
                // to other colliders on the body.
                if (c is MeshCollider mc && !mc.convex) continue;   // concave closest-point is broken
                Vector3 p = c.ClosestPoint(from);
                float d = (p - from).sqrMagnitude;
                if (d < bestSq) { best = p; bestSq = d; }
            }
            return Units.PosToSim(best);
        }

        internal static float Health(EnemyIdentifier eid)
        {
            Enemy e = EnemyOf(eid);
            return e != null ? e.health : eid.health;
        }

        /// <summary>
        /// Without a positive originalHealth, the result is the current identifier health with a
        /// floor of 0.5. For example, an eid.health of 0.2 gives 0.5, so health fractions computed
        /// from it are never zero.
        /// </summary>
        internal static float MaxHealth(EnemyIdentifier eid)
        {
            Enemy e = EnemyOf(eid);
            return e != null && e.originalHealth > 0 ? e.originalHealth : Mathf.Max(0.5f, eid.health);
        }

        /// <summary>
        /// Counts as ragdolled when carried and either still limp or off the ground. Grounded casts
        /// a ray on every call.
        /// </summary>
        internal static bool IsRagdolled(EnemyIdentifier eid)
        { return Victims.TryGetValue(eid, out Victim v) && (v.limp > 0 || !Grounded(v)); }

        // A carried enemy still inside its hard knockdown window.
        internal static bool IsHardKnocked(EnemyIdentifier eid)
        { return Victims.TryGetValue(eid, out Victim v) && v.hardKnockdown > 0; }

        // Whether the game's own body may be handed to the carry physics; bosses,
        // statues, spiders and scripted enemies never are.
        internal static bool CanLaunch(EnemyIdentifier eid)
        {
            if (eid.isBoss) return false;
            // A drone is launchable whenever it has a rigidbody and is alive; the boss check above
            // still applies to it.
            if (eid.drone != null) return eid.drone.rb != null && !eid.dead;
            Enemy e = EnemyOf(eid);
            if (e == null || e.Rigidbody == null || e.IsStatue() || e.IsSpider()) return false;
            if (!e.CanBeKnockedBack()) return false;
            if (e.script != null && NoLaunchScripts.Contains(e.script.GetType().Name)) return false;
            return true;
        }

        // enemies inside a sphere AROUND A FISTER POINT, with a margin for body size
        internal static List<EnemyIdentifier> Targets(Vec3 centreSim, float radiusFister)
        { return Targets(centreSim, radiusFister, new List<EnemyIdentifier>()); }

        /// <summary>
        /// Clears and refills outList so callers can reuse one list. The radius is converted to
        /// Unity units and widened by 2 for body size, so a radius of 2.5 becomes 2.5 * Units.S +
        /// 2.
        /// </summary>
        internal static List<EnemyIdentifier> Targets(Vec3 centreSim, float radiusFister, List<EnemyIdentifier> outList)
        {
            outList.Clear();
            EnemyTracker tracker = MonoSingleton<EnemyTracker>.Instance;
            if (tracker == null) return outList;
            Vector3 unityCenter = Units.PosToUnity(centreSim);
            float unityRadius = radiusFister * Units.S + 2f;
            float r2 = unityRadius * unityRadius;
            foreach (EnemyIdentifier eid in tracker.enemies)
            {
                if (eid == null || !IsTarget(eid)) continue;
                if ((CentreUnity(eid) - unityCenter).sqrMagnitude <= r2) outList.Add(eid);
            }
            // the dead we are carrying are still in the world and still in range
            foreach (Victim v in Victims.Values)
            {
                // The Contains check keeps an enemy that was already added from the tracker from
                // being listed twice.
                if (v.eid == null || v.dead || outList.Contains(v.eid)) continue;
                if ((CentreUnity(v.eid) - unityCenter).sqrMagnitude <= r2) outList.Add(v.eid);
            }
            return outList;
        }

        // raycasts take and return FISTER-unit coordinates
        internal static bool ClearLine(Vec3 from, Vec3 to, EnemyIdentifier target)
        {
            Vector3 a = Units.PosToUnity(from), b = Units.PosToUnity(to);
            foreach (RaycastHit h in Physics.RaycastAll(a, b - a, (b - a).magnitude, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
            {
                if (target == null || h.collider.GetComponentInParent<EnemyIdentifier>() != target) return false;
            }
            return true;
        }

        internal static bool ClearLine(Vec3 from, Vec3 to)
        {
            // The names are swapped here, but the linecast still runs from `from` to `to`.
            Vector3 a = Units.PosToUnity(to), b = Units.PosToUnity(from);
            return !Physics.Linecast(b, a, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The ray starts 0.3 above the origin so that a body standing on the floor does not begin
        /// inside it. That 0.3 is taken off again and clamped at zero, so a hit at distance 0.3
        /// gives a clearance of 0.
        /// </summary>
        internal static float GroundClearance(EnemyIdentifier eid)
        {
            Vector3 origin = eid.transform.position;
            // A drone is measured from one unit below its rigidbody.
            if (eid.drone != null) origin = eid.drone.rb.position - Vector3.up;
            Vector3 from = origin + Vector3.up * 0.3f;
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 30f, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                return Mathf.Max(0, hit.distance - 0.3f) / Units.S;
            // With no floor within 30 Unity units, the clearance is reported as 30 / Units.S,
            // about 25.4.
            return 30 / Units.S;
        }

        /// <summary>
        /// Fliers and drones are judged by clearance alone. For walkers, the game's ground check is
        /// trusted unless the body is carried, since a carried body's ground flag comes from before
        /// the carry.
        /// </summary>
        internal static bool IsClearlyAirborne(EnemyIdentifier eid)
        {
            const float margin = 0.45f;
            if (eid.flying || eid.drone != null) return GroundClearance(eid) >= margin;
            Enemy enemy = EnemyOf(eid);
            if (enemy != null && enemy.gc != null && enemy.gc.onGround && !Victims.ContainsKey(eid)) return false;
            return GroundClearance(eid) >= margin;
        }

        /// <summary>
        /// fisterHp is multiplied by DamageScale. On a kill-protected enemy the result is capped at
        /// twice PunchDamage and then, on bosses only, scaled by BossDamageScale. With a
        /// PunchDamage of 10, for example, a scaled 50 becomes 20.
        /// </summary>
        internal static void Damage(EnemyIdentifier eid, float fisterHp, bool explode = false)
        {
            if (fisterHp <= 0 || eid == null || eid.dead) return;
            float scaled = fisterHp * DamageScale;
            // Never shortcut the game's own boss state machine: cap every hit on a
            // protected enemy to a controlled chip; the controller keeps owning its
            // own state transitions.
            if (IsKillProtected(eid))
            {
                scaled = Mathf.Min(scaled, FisterConfig.PunchDamage.Value * 2f) *
                         (eid.isBoss ? FisterConfig.BossDamageScale.Value : 1f);
            }
            Deliver(eid, scaled, explode);
        }

        /// <summary>
        /// Protected means any of these: a boss, an enemy carrying a BossHealthBar, or a max health
        /// above KillProtectHealth.
        /// </summary>
        internal static bool IsKillProtected(EnemyIdentifier eid)
        {
            if (eid == null) return false;
            if (eid.isBoss) return true;
            if (eid.GetComponent<BossHealthBar>() != null) return true;
            return MaxHealth(eid) > FisterConfig.KillProtectHealth.Value;
        }

        /// <summary>
        /// A kill is detected by comparing the dead flag before and after the call, so OnKill fires
        /// only on the transition to dead, including when the damage call threw and was logged.
        /// </summary>
        private static void Deliver(EnemyIdentifier eid, float amount, bool explode)
        {
            bool wasDead = eid.dead;
            try
            {
                eid.hitter = Hitter;
                eid.DeliverDamage(eid.gameObject, Vector3.zero, CentreUnity(eid), amount, explode, 0f, null, false, false);
            }
            catch (Exception e)
            {
                FisterPlugin.Log.LogWarning($"damage on {eid.enemyType} failed: {e.Message}");
            }
            if (!wasDead && eid.dead) OnKill(eid);
        }

        private static void OnKill(EnemyIdentifier eid)
        {
            KillObserved?.Invoke(eid);
            // instant charge per kill is its own config
            if (FisterConfig.InstantChargeOnKill.Value && FisterMode.Active && FisterController.Instance != null)
                FisterController.Instance.player.sim.GrantInstantPunchCharge();
        }

        /// <summary>
        /// Subscriptions are added to multicast delegates; every subscriber is called on each
        /// event.
        /// </summary>
        private static Action<EnemyIdentifier> KillObserved;
        internal static void ObserveKills(Action<EnemyIdentifier> a)
        { KillObserved += a; }
        private static Action<EnemyIdentifier, EnemyIdentifier, float> BowlObserved;
        internal static void ObserveBowls(Action<EnemyIdentifier, EnemyIdentifier, float> a)
        { BowlObserved += a; }

        private static EnemyIdentifier lastContact;     // contact dedup: a body just hit by a
        private static float lastContactTime;           // contact skips the stand-in damage

        private static Action<EnemyIdentifier, float, float, bool> ContactObserved;

        // A punch landing on an enemy: damage grows with strength, follows max health
        // on bosses and heavy enemies, and triggers the hit feedback.
        internal static float PunchContact(EnemyIdentifier eid, float strength, bool critical)
        {
            if (eid == null || eid.dead) return 0f;
            float charge = Mathf.Clamp01(strength);
            float fraction = Mathf.Lerp(FisterConfig.JabDamageFraction.Value, 1f, charge * charge);
            float maxHealth = MaxHealth(eid);
            float healthShare = eid.isBoss ? FisterConfig.BossPunchFraction.Value * maxHealth
                : IsHeavy(eid) ? FisterConfig.HeavyPunchFraction.Value * maxHealth : 0f;
            float dmg = fraction * Mathf.Max(FisterConfig.PunchDamage.Value, healthShare);
            if (critical) dmg *= FisterConfig.CriticalPunchMultiplier.Value;
            if (eid.isBoss) dmg *= FisterConfig.BossDamageScale.Value;
            if (dmg <= 0f) return 0f;
            Vector3 here = CentreUnity(eid);
            // Recording the contact makes StandInImpact skip its damage on this enemy for the next
            // 0.1 s.
            lastContact = eid;
            lastContactTime = Time.time;
            Deliver(eid, dmg, false);
            ContactObserved?.Invoke(eid, dmg, strength, critical);
            HitFeel.Punch(here, strength, critical, eid);
            return dmg;
        }

        // An air kick landing on an enemy: base damage plus a bonus per chained kick.
        internal static float AirKickContact(EnemyIdentifier eid, float impactScale, int chain)
        {
            if (eid == null || eid.dead) return 0f;
            float scale = Mathf.Clamp(impactScale, 1f, 1.5f);
            float maxHealth = MaxHealth(eid);
            float healthShare = eid.isBoss ? FisterConfig.AirKickBossFraction.Value * maxHealth
                : IsHeavy(eid) ? FisterConfig.AirKickHeavyFraction.Value * maxHealth : 0f;
            float baseDamage = FisterConfig.AirKickDamage.Value + FisterConfig.AirKickChainBonus.Value *
                Mathf.Min(Mathf.Max(0, chain - 1), FisterConfig.AirKickChainMax.Value);
            float dmg = scale * Mathf.Max(baseDamage, healthShare);
            if (eid.isBoss) dmg *= FisterConfig.BossDamageScale.Value;
            if (dmg <= 0f) return 0f;
            Vector3 here = CentreUnity(eid);
            lastContact = eid;
            lastContactTime = Time.time;
            Deliver(eid, dmg, false);
            ContactObserved?.Invoke(eid, dmg, -1f, false);
            HitFeel.AirKick(here, eid);
            return dmg;
        }

        /// <summary>
        /// Any enemy that cannot be launched counts as heavy, so bosses and statues take the
        /// health-share damage.
        /// </summary>
        internal static bool IsHeavy(EnemyIdentifier eid)
        {
            return eid.bigEnemy || !CanLaunch(eid);
        }

        internal static void ObserveContacts(Action<EnemyIdentifier, float, float, bool> a)
        { ContactObserved += a; }

        /// <summary>
        /// A kill-protected enemy takes only a chip of PunchDamage and returns. Any other enemy
        /// takes ten times its health plus 100, with health floored at 1; for example, a health of
        /// 50 gives 600.
        /// </summary>
        internal static void Kill(EnemyIdentifier eid)
        {
            if (eid == null || eid.dead) return;
            if (IsKillProtected(eid))
            {
                // a boss cannot be killed OUT of its phases; the chip still lands and
                // the boss keeps managing its own state.
                Deliver(eid, FisterConfig.PunchDamage.Value * (eid.isBoss ? FisterConfig.BossDamageScale.Value : 1f), false);
                return;
            }
            // overkill health x10 so the game registers a real, complete kill
            Deliver(eid, Mathf.Max(Health(eid), 1f) * 10f + 100f, false);
        }

        internal static bool CanThrow(EnemyIdentifier eid)
        {
            return eid != null && Throwable.Contains(eid.enemyType) && !eid.bigEnemy &&
                (Victims.ContainsKey(eid) || CanLaunch(eid));
        }

        // velSim is FISTER units/second away from the fister
        internal static void Launch(EnemyIdentifier eid, Vec3 velSim, float hardKnockdown,
            float limpSeconds, bool roomScaled = true, bool thrown = false)
        {
            if (eid == null) return;
            if (roomScaled) velSim = velSim.Mul(Tuning.EnemyLaunch.Value);
            if (!Victims.ContainsKey(eid) && (eid.dead || !CanLaunch(eid)))
            {
                // the game's own body can't be carried: a living enemy takes the
                // stand-in impact, a dead one is flung as a corpse
                if (!eid.dead) StandInImpact(eid, velSim);
                else LaunchCorpse(eid, velSim);
                return;
            }
            Victim v = Take(eid);
            if (v == null) { StandInImpact(eid, velSim); return; }
            v.vel = velSim.Copy();
            v.hasLastSet = false;
            v.thrown = thrown;
            v.throwStart = v.rb.position;
            // Both timers keep the larger of their current and new values, so a weaker follow-up
            // hit never shortens a knockdown or limp.
            v.hardKnockdown = Mathf.Max(v.hardKnockdown, hardKnockdown);
            float speed = velSim.Length();
            // Without an explicit limp time, limp is 0.5 + speed * 0.12 seconds, capped at 4 s. A
            // speed of 20 gives 2.9 s, and any speed from about 29.2 upward gives the cap.
            v.limp = Mathf.Max(v.limp, limpSeconds > 0 ? limpSeconds : 0.5f + Mathf.Min(speed * 72f / 600f, 3.5f));
            v.settle = 0;
            v.damageCooldown = Mathf.Max(v.damageCooldown, 0.1f);
            LaunchObserved?.Invoke(eid, velSim);
        }

        private static Action<EnemyIdentifier, Vec3> LaunchObserved;
        internal static void ObserveLaunches(Action<EnemyIdentifier, Vec3> a)
        { LaunchObserved += a; }
        private static Action<EnemyIdentifier, float, string> ImpactObserved;
        private static Action<EnemyIdentifier, string> LimpObserved;
        internal static void ObserveImpacts(Action<EnemyIdentifier, float, string> a)
        { ImpactObserved += a; }
        internal static void ObserveLimp(Action<EnemyIdentifier, string> a)
        { LimpObserved += a; }

        // A push adds to a carried body's velocity; an upward push launches a
        // launchable enemy; anything else gets the game's own knockback.
        internal static void Push(EnemyIdentifier eid, Vec3 velSim)
        {
            if (Victims.TryGetValue(eid, out Victim v))
                v.vel.AddLocal(velSim);
            else if (velSim.z > 1f && CanLaunch(eid))
                Launch(eid, velSim, 0f, 0.8f, roomScaled: true);
            else
            {
                // a stand-in body (boss, packed-up game enemy): a fixed-size push
                // through the game's own knockback
                Enemy enemy = EnemyOf(eid);
                if (enemy != null && enemy.CanBeKnockedBack())
                    enemy.KnockBack(Units.DirToUnity(velSim) * (Units.S * 10f));
            }
        }

        // A light hit: interrupt the enemy's action and shove it, with the upward
        // part capped so it never launches.
        internal static void Stagger(EnemyIdentifier eid, float strength, Vec3 velSim)
        {
            Interrupt(eid);
            float scale = Tuning.JabShove.Value;
            Push(eid, new Vec3(velSim.x * scale, velSim.y * scale, Mathf.Min(velSim.z, 1f)));
        }

        internal static void KillAndLaunch(EnemyIdentifier eid, Vec3 velSim)
        {
            // The velocity is scaled here already, which is why the Launch call below passes
            // roomScaled false, so it is not scaled twice.
            velSim = velSim.Mul(Tuning.EnemyLaunch.Value);
            Vector3 here = CentreUnity(eid);   // captured BEFORE the kill: a killed enemy may be deleted outright
            Kill(eid);
            if (!eid.dead)
            {
                // boss or packed-up game enemy: cartoon feedback without a fabricated drag
                if (CanLaunch(eid) && !eid.isBoss) Launch(eid, velSim, 2f, 2f, roomScaled: false);
                else Interrupt(eid);
                return;
            }
            LaunchCorpse(eid, velSim);
            FisterAudio.Play("kill", here, 0.9f, 1f);
            Fx.Instance?.Kill(here);
        }

        /// <summary>
        /// The velocity is converted to Unity units once. FixedTick decrements frames before
        /// applying it, so the velocity is forced for 12 ticks and the entry is dropped on the
        /// 13th.
        /// </summary>
        internal static void LaunchCorpse(EnemyIdentifier eid, Vec3 velSim)
        {
            Corpses.Add(new Corpse { eid = eid, vel = Units.DirToUnity(velSim) * Units.S, frames = 12 });
        }

        // A body that cannot be launched stands and takes the hit: capped impact
        // damage with sound and effect, a flinch on hard hits, and the game's own
        // knockback.
        internal static void StandInImpact(EnemyIdentifier eid, Vec3 velSim)
        {
            float speed = velSim.Length();
            Vector3 here = CentreUnity(eid);
            // contact dedup: a body a contact damaged just now is not damaged again
            bool alreadyHit = eid == lastContact && Time.time - lastContactTime < 0.1f;
            if (speed > 3f && !alreadyHit)
            {
                float dmg = Mathf.Pow(speed - 3f, 1.5f) * 0.625f;
                // capped at a fraction of max health: a staging, never a kill
                float stateCap = MaxHealth(eid) *
                    (eid.isBoss ? FisterConfig.BossPunchFraction.Value : FisterConfig.HeavyPunchFraction.Value) * 0.5f;
                dmg = Mathf.Min(dmg, Mathf.Max(stateCap, 0.5f) / Mathf.Max(0.001f, DamageScale));
                Damage(eid, dmg, false);
                FisterAudio.Play("crack", here, Mathf.Min(1f, 0.3f + dmg / 20f), 1f);
                if (dmg > 3f) Fx.Instance?.Impact(here, Mathf.Min(1f, dmg / 15f));
                ImpactObserved?.Invoke(eid, dmg, "standin");
            }
            // a heavy hit interrupts the enemy's current action
            if (speed >= 15f) Interrupt(eid);
            Enemy e = EnemyOf(eid);
            if (e != null && e.CanBeKnockedBack() && !eid.dead)
            {
                // The knockback strength is a quarter of the speed, capped at 6; a speed of 7
                // gives 1.75. Its direction keeps only the horizontal part of the velocity.
                float push = Mathf.Min(speed * 0.25f, 6f);
                Vec3 dir = new Vec3(velSim.x, velSim.y, 0).Normalized();
                try { e.KnockBack(Units.DirToUnity(dir) * (push * Units.S * 10f)); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Interrupt looks through the enemy's components, skipping the identifier and the Enemy,
        /// and uses reflection to call the first listed method that takes only defaulted
        /// parameters. It stops after the first call that does not throw; a call that throws moves
        /// the search on.
        /// </summary>
        private static readonly string[] InterruptMethods = { "Interrupt", "CancelAttack", "CancelActions", "StopAction" };
        internal static void Interrupt(EnemyIdentifier eid)
        {
            if (eid == null || eid.dead) return;
            foreach (MonoBehaviour b in eid.GetComponents<MonoBehaviour>())
            {
                if (b == null || b is EnemyIdentifier || b.GetType().Name == "Enemy") continue;
                Type t = b.GetType();
                foreach (string m in InterruptMethods)
                {
                    MethodInfo method = t.GetMethod(m, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (method == null) continue;
                    ParameterInfo[] ps = method.GetParameters();
                    bool allDefault = true;
                    object[] args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (!ps[i].HasDefaultValue) { allDefault = false; break; }
                        args[i] = ps[i].DefaultValue;
                    }
                    if (!allDefault) continue;
                    try { method.Invoke(b, args); } catch (Exception) { continue; }
                    return;
                }
            }
        }

        // Keep an enemy actively present: push it toward a world position with the carry motion.
        // goalSim is the FISTER-unit world point the victim should be pulled toward.
        internal static void Hold(EnemyIdentifier eid, Vec3 goalSim, Vec3 carrierVel)
        {
            if (!Victims.TryGetValue(eid, out Victim v)) return;
            Vec3 toGoal = goalSim.Sub(BodyCentre(eid)).Mul(12f).Add(carrierVel);
            float speed = toGoal.Length();
            v.vel = speed > 80f ? toGoal.Mul(80f / speed) : toGoal;
            v.limp = Mathf.Max(v.limp, 0.5f);
        }

        internal static bool Grab(EnemyIdentifier eid)
        {
            if (!CanThrow(eid)) return false;
            Victim v = Take(eid);
            if (v == null) return false;
            v.grabbed = true;
            v.limp = Mathf.Max(v.limp, 1f);
            return true;
        }

        internal static void SetGrabbed(EnemyIdentifier eid, bool grabbed)
        {
            if (eid != null && Victims.TryGetValue(eid, out Victim v)) v.grabbed = grabbed;
        }

        /// <summary>
        /// Calling this on an enemy that is already carried returns the existing entry. Every
        /// setting is saved before it is overridden, and nothing is registered when no rigidbody
        /// exists.
        /// </summary>
        private static Victim Take(EnemyIdentifier eid)
        {
            if (Victims.TryGetValue(eid, out Victim existing)) return existing;
            Victim v = new Victim { eid = eid };
            if (eid.drone != null)
            {
                v.drone = eid.drone;
                v.rb = v.drone.rb;
                if (v.rb == null) return null;
                v.savedKinematic = v.rb.isKinematic;
                v.savedGravity = v.rb.useGravity;
            }
            else
            {
                v.enemy = EnemyOf(eid);
                if (v.enemy == null || v.enemy.Rigidbody == null) return null;
                v.rb = v.enemy.Rigidbody;
                v.savedKinematic = v.rb.isKinematic;
                v.savedGravity = v.rb.useGravity;
                v.savedNoFallDamage = v.enemy.noFallDamage;
                v.enemy.noFallDamage = true;
                if (v.enemy.nma != null) v.enemy.nma.enabled = false;
                v.enemy.knockedBack = true;
                v.enemy.knockBackCharge = 1f;
                if (v.enemy.script != null) { v.script = v.enemy.script; v.savedScriptEnabled = v.script.enabled; v.script.enabled = false; }
            }
            v.savedBrakes = eid.useBrakes;
            eid.useBrakes = false;
            // Gravity is switched off because TickVictim applies its own. Continuous collision
            // detection keeps fast bodies from passing through walls.
            v.rb.isKinematic = false;
            v.rb.useGravity = false;
            v.rb.interpolation = RigidbodyInterpolation.Interpolate;
            v.savedCollision = v.rb.collisionDetectionMode;
            v.rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            if (v.enemy != null && FisterConfig.RagdollOnHit.Value)
            {
                try { v.rig = LimpRig.For(eid, v.rb); v.rig?.Enter(v.rb.velocity); }
                catch (Exception e)
                { FisterPlugin.Log.LogWarning($"limp rig on {eid.enemyType}: {e.Message}"); v.rig = null; }
                LimpObserved?.Invoke(eid, LimpRig.Describe(v.rig));
            }
            try { v.tintRenderers = LiveTint.RenderersOf(eid); }
            catch (Exception) { v.tintRenderers = null; }
            Victims[eid] = v;
            return v;
        }

        /// <summary>
        /// The entry is removed first, so even if the restore throws partway, the body is no longer
        /// ticked as carried.
        /// </summary>
        private static void Release(Victim v)
        {
            Victims.Remove(v.eid);
            if (v.eid == null) return;
            try
            {
                if (v.rig != null)
                {
                    if (v.dead || v.eid.dead) v.rig.HandToDeath();
                    else v.rig.Exit();
                    LimpObserved?.Invoke(v.eid, (v.dead || v.eid.dead) ? "dead: game ragdoll" : "recovered");
                    v.rig = null;
                }
                if (v.rb != null) v.rb.collisionDetectionMode = v.savedCollision;
                v.eid.useBrakes = v.savedBrakes;
                if (v.script != null) v.script.enabled = v.savedScriptEnabled;
                if (v.enemy != null)
                {
                    v.enemy.noFallDamage = v.savedNoFallDamage;
                    // A living enemy must not slide after the carry ends — zero the
                    // carried velocity the instant we hand control back.
                    if (!v.dead && v.rb != null)
                    {
                        v.rb.useGravity = true;
                        v.rb.velocity = Vector3.zero;
                        v.enemy.knockedBack = true;
                        v.enemy.knockBackCharge = 0f;
                    }
                }
                else if (v.drone != null && v.rb != null) { v.rb.useGravity = v.savedGravity; v.rb.isKinematic = v.savedKinematic; }
            }
            catch (Exception e) { FisterPlugin.Log.LogWarning($"victim release: {e.Message}"); }
        }

        /// <summary>
        /// A copy of the values is iterated because Release removes entries from Victims.
        /// </summary>
        internal static void ReleaseAll()
        {
            foreach (Victim v in new List<Victim>(Victims.Values)) Release(v);
            Victims.Clear();
            Corpses.Clear();
            colliderCache.Clear();
        }

        internal static bool IsVictim(UnityEngine.Component c)
        {
            EnemyIdentifier eid = c.GetComponent<EnemyIdentifier>();
            return eid != null && Victims.ContainsKey(eid);
        }

        /// <summary>
        /// The ray reaches from the body centre down to the transform's height (at least 0.5) plus
        /// 0.25, or 1.45 for drones, so it only hits a floor right under the body.
        /// </summary>
        private static bool Grounded(Victim v)
        {
            Vector3 bodyPos = CentreUnity(v.eid);
            float floor = Mathf.Max(0.5f, bodyPos.y - v.eid.transform.position.y);
            if (v.drone != null) floor = 1.2f;
            return Physics.Raycast(bodyPos, Vector3.down, floor + 0.25f, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore);
        }

        internal static void FixedTick()
        {
            float dt = Time.fixedDeltaTime;
            // vel is FISTER units/second; lastSet is the Unity velocity last written.
            if (Victims.Count > 0)
            {
                // A snapshot is iterated because ticking can release victims, and bowling can
                // launch and add new ones, while the loop runs.
                tickBuffer.Clear();
                tickBuffer.AddRange(Victims.Values);
                foreach (Victim v in tickBuffer)
                {
                    try { TickVictim(v, dt); }
                    catch (Exception e)
                    {
                        // A throw mid-update otherwise leaves the body kinematic,
                        // brakes-off, ungravitied — stuck. Always hand control back.
                        FisterPlugin.Log.LogWarning($"victim tick failed: {e}");
                        Release(v);
                    }
                }
            }
            // The loop runs backwards so that RemoveAt does not skip the next entry.
            for (int i = Corpses.Count - 1; i >= 0; i--)
            {
                Corpse c = Corpses[i];
                if (c.eid == null || --c.frames < 0) { Corpses.RemoveAt(i); continue; }
                foreach (Rigidbody r in c.eid.GetComponentsInChildren<Rigidbody>())
                    if (!r.isKinematic) r.velocity = c.vel;
            }
        }

        /// <summary>
        /// The steps run in a fixed order: death check, timers, taking ownership again, bowling,
        /// collision response, gravity and friction, drag, writing the velocity, and finally the
        /// settle check.
        /// </summary>
        private static void TickVictim(Victim v, float dt)
        {
            // A victim that died is handed back and flung as a corpse.
            if (v.eid != null && v.eid.dead && !v.dead)
            {
                v.dead = true;
                Release(v);
                LaunchCorpse(v.eid, v.vel);
                return;
            }
            // A body that is destroyed, lost its rigidbody, or became inactive is released and
            // dropped.
            if (v.eid == null || v.rb == null || !v.eid.gameObject.activeInHierarchy)
            { if (v.eid != null) Release(v); Victims.Remove(v.eid); return; }
            v.age += dt;
            v.damageCooldown = Mathf.Max(0, v.damageCooldown - dt);
            v.bowlCooldown = Mathf.Max(0, v.bowlCooldown - dt);
            v.hardKnockdown = Mathf.Max(0, v.hardKnockdown - dt);
            v.limp = Mathf.Max(0, v.limp - dt);

            // These settings are applied again on every tick, so the carry keeps control of the
            // body even if any of them changed since the last tick.
            if (v.enemy != null)
            {
                v.enemy.knockedBack = true;
                v.enemy.knockBackCharge = 1;
                if (v.enemy.nma != null && v.enemy.nma.enabled) v.enemy.nma.enabled = false;
            }
            v.rb.isKinematic = false;
            v.rb.useGravity = false;

            Vec3 lv = v.vel;
            float speed = lv.Length();

            // Bowling: a fast loose body hits the nearest enemy it sweeps through or
            // passes close to, damages and launches it, then cools down. A held
            // enemy never bowls.
            if (speed >= 8f && v.bowlCooldown <= 0f && !v.grabbed)
            {
                Vec3 at = BodyCentre(v.eid);
                EnemyIdentifier swept = null;
                Vector3 travel = Units.DirToUnity(v.vel) * Units.S;
                float nearest = float.MaxValue;
                foreach (RaycastHit h in v.rb.SweepTestAll(travel.normalized, travel.magnitude * dt * 3f + 0.3f, QueryTriggerInteraction.Ignore))
                {
                    EnemyIdentifierIdentifier hit = h.collider.GetComponent<EnemyIdentifierIdentifier>();
                    EnemyIdentifier eid = hit != null ? hit.eid : h.collider.GetComponentInParent<EnemyIdentifier>();
                    if (eid != null && eid != v.eid && h.distance < nearest) { swept = eid; nearest = h.distance; }
                }
                List<EnemyIdentifier> near = Targets(at, 2.5f);
                // A swept enemy is put first in the list, so it wins over enemies that are merely
                // nearby.
                if (swept != null && !near.Contains(swept)) near.Insert(0, swept);
                foreach (EnemyIdentifier target in near)
                {
                    if (target == null || target == v.eid || target.dead || IsRagdolled(target)) continue;
                    // a figure that was not swept through must sit close to the body
                    if (target != swept && BodyCentre(target).Sub(at).Length() > 2.5f) continue;
                    v.bowlCooldown = 0.5f;
                    float chain = Mathf.Min(0.8f * speed, 30f);
                    Vec3 dir = v.vel.Normalized();
                    Damage(target, 40f + 4f * (speed - 8f));
                    Launch(target, new Vec3(dir.x * chain, dir.y * chain, chain * 0.3f), hardKnockdown: 0,
                        limpSeconds: 0, roomScaled: true);
                    BowlObserved?.Invoke(v.eid, target, speed);
                    if (FisterMode.Active && FisterController.Instance != null) FisterController.Instance.player.sim.GrantInstantPunchCharge();
                    break;
                }
            }

            // Collision: the velocity the body lost against what we last set is the
            // impact; it redirects the carry and, when hard enough, deals damage.
            Vector3 after = v.rb.velocity;
            // extra is the velocity lost since the last write, in fister units per second. The new
            // carry velocity is what remained minus a tenth of what was lost: hitting a wall at 10
            // and stopping dead gives a rebound of 1 and 7^1.5 * 0.625, about 11.6, damage.
            if (v.hasLastSet)
            {
                float extra = (v.lastSet - after).magnitude / Units.S;
                if (extra > 0.5f)
                {
                    // Multiplying by 1 / S turns the Unity velocity back into fister units.
                    Vec3 intended = Units.DirToSim(after).Mul(1f / Units.S);
                    Vec3 kept = Units.DirToSim(v.lastSet - after).Mul(1f / Units.S);
                    v.vel = intended.Sub(kept.Mul(0.1f));
                }
                if (extra > 3f && v.damageCooldown <= 0 && !v.grabbed)
                {
                    v.damageCooldown = 0.15f;
                    float dmg = Mathf.Pow(extra - 3f, 1.5f) * 0.625f;
                    Vector3 wp = CentreUnity(v.eid);
                    Damage(v.eid, dmg);
                    Fx.Instance?.Impact(wp, Mathf.Min(1f, dmg / 15f));
                    FisterAudio.Play("crack", wp, Mathf.Min(1f, 0.3f + dmg / 20f), 1f);
                    ImpactObserved?.Invoke(v.eid, dmg, $"impact {extra:F1}");
                    // A body killed by its own crash is marked, released and flung onward with its
                    // carry velocity.
                    if (v.eid.dead) { v.dead = true; Release(v); LaunchCorpse(v.eid, v.vel); return; }
                }
            }

            lv = v.vel;
            bool grounded = Grounded(v);
            // Friction only acts when the body is on the floor and not rising. With a ground speed
            // of 10 and a dt of 0.02, it removes (2.946 + 1) * 0.02, about 0.079, that tick.
            if (grounded && lv.z <= 0.01f)
            {
                float perp = Mathf.Sqrt(lv.x * lv.x + lv.y * lv.y);
                if (perp > 0.0001f)
                {
                    // dry friction (0.3 g) mixed with a flat 0.1 /s surface term;
                    // thrown enemies use their own friction factor
                    float friction = (0.3f * 9.82f + 0.1f * perp) * dt;
                    if (v.thrown) friction *= Tuning.ThrowGroundFriction.Value;
                    float keep = Mathf.Max(0, perp - friction) / perp;
                    lv.x *= keep; lv.y *= keep;
                }
                lv.z = 0;
            }
            else if (!v.grabbed) lv.z += -9.82f * dt;
            // the viscous part (/s); a throw past its maximum travel is braked hard
            float drag = 1 - 0.1f * dt;
            if (v.thrown)
            {
                if (Vector3.ProjectOnPlane(v.rb.position - v.throwStart, Vector3.up).magnitude > Tuning.ThrowMaxTravel.Value) drag *= Mathf.Exp(-6f * dt);
            }
            lv.x *= drag;
            lv.y *= drag;

            // The velocity written here becomes lastSet, which the next tick's collision check
            // compares against.
            Vector3 newVel = Units.DirToUnity(lv) * Units.S;
            v.rb.velocity = newVel;
            v.lastSet = newVel;
            v.hasLastSet = true;

            v.rig?.Tick(newVel, grounded, dt);

            // Hand the body back only after it has come to rest on the floor with
            // every limp and knockdown window over.
            float simSpeed = lv.Length();
            if (!v.grabbed && v.limp <= 0f && v.hardKnockdown <= 0f && simSpeed < 4f && grounded)
            {
                v.settle += dt;
                if (v.settle > 0.4f) Release(v);
            }
            else v.settle = 0;
            // This age check runs even when the settle check above has already released the body;
            // for a body that is no longer registered, Release only removes an absent key and
            // restores its settings again.
            if (v.age > 20f) { if (!v.grabbed) Release(v); }
        }

        /// <summary>
        /// Reused by FixedTick as its snapshot list, so a tick does not allocate a new list.
        /// </summary>
        private static readonly List<Victim> tickBuffer = new List<Victim>(32);
    }
}
