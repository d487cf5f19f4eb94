/*
 * Resolves the fighter simulation's events and its moving attacks against the game world.
 * HandleEvents copies and clears the sim's event queue, sends each event to HandleEvent, and keeps
 * draining whatever the handlers raise. The Resolve methods turn punches, dives, throws,
 * piledrivers and detonations into launches, kills, sounds and effects. TickCombat runs the
 * per-frame swept hit tests for grabs, dives, air kicks, railing dashes, rocket ascents and the
 * aim lock, along the segment from the current position to the next predicted one. Both paths
 * share this instance's state: the held enemy, per-move hit sets, the kick chain, deferred fall
 * damage and the aim-lock target. Sim vectors use z as the vertical axis and go through Units
 * before any Unity physics call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using BeltaLin.Core;
using UnityEngine;
using Ev = BeltaLin.Core.Event;
using EventType = BeltaLin.Core.EventType;

namespace BeltaLin
{
    /// <summary>
    /// Drains the simulation's event list and resolves every event against the world:
    /// punch cone hits, dive shockwaves, rocket-ascent targeting, grab anchoring,
    /// parry receivers, overcharge detonation, throws, piledrivers.
    /// </summary>
    internal sealed class FisterCombat
    {
        /// <summary>Punch kinds carried in Event.kind.</summary>
        private const int CriticalDashPunch = Ev.PUNCH_CRITICAL_DASH;
        /// <summary>
        /// Compared against Event.kind in ResolvePunch: an uppercut gets its own lift when it lands
        /// in the front lane, and it never checks for a wall on a miss.
        /// </summary>
        private const int UppercutPunch = Ev.PUNCH_ROCKET;

        /// <summary>
        /// The player that owns this combat state; its sim, clock, yaw, pitch and last environment
        /// position are read on every call.
        /// </summary>
        private readonly FisterPlayer owner;

        /// <summary>Fall-damage reduction debt from a zero-window parry, paid late.</summary>
        private float pendingImpactDamage;
        /// <summary>
        /// owner.clock time of the latest deferred impact; each new impact inside the late-parry
        /// window restarts the wait before the debt is paid.
        /// </summary>
        private double pendingImpactAt;

        /// <summary>
        /// Set by the per-frame dive sweep and read when the dive lands, so enemies crushed in
        /// flight also count as a hit at impact.
        /// </summary>
        private bool diveHitAnyone;
        /// <summary>
        /// Count of consecutive air kick hits; it restarts at 1 when a hit falls outside the chain
        /// rules in TickAirKick.
        /// </summary>
        private int airKickChain;
        /// <summary>
        /// Impact scale sampled on each air kick tick, so the whiff event can scale its shake to
        /// the window the dash closed at.
        /// </summary>
        private float lastAirKickScale = 1f;
        /// <summary>
        /// Time.time of the last kick hit, measured against the configured chain window.
        /// </summary>
        private float lastKickHitTime = -10f;
        /// <summary>
        /// Set on any grounded tick and cleared by a kick hit; while false, the next hit chains no
        /// matter how long it took.
        /// </summary>
        private bool landedSinceKick = true;
        /// <summary>
        /// Enemy currently held by a grab; null when nothing is held.
        /// </summary>
        private EnemyIdentifier grabbed;
        /// <summary>
        /// Enemies already hit during the current railing dash, so each one is hit once per dash.
        /// </summary>
        private readonly HashSet<EnemyIdentifier> railingHit = new HashSet<EnemyIdentifier>();
        /// <summary>
        /// Enemies already hit during the current rocket ascent, so each one is hit once per
        /// ascent.
        /// </summary>
        private readonly HashSet<EnemyIdentifier> ascentHit = new HashSet<EnemyIdentifier>();
        private readonly HashSet<EnemyIdentifier> grabStandIn = new HashSet<EnemyIdentifier>();

        /// <summary>Light-tap counters per enemy: tap count, first tap time, last tap time.</summary>
        private readonly Dictionary<EnemyIdentifier, double[]> taps = new Dictionary<EnemyIdentifier, double[]>();

        /// <summary>Reused result list for the per-frame sweeps.</summary>
        private readonly List<EnemyIdentifier> sweepBuffer = new List<EnemyIdentifier>(32);

        /// <summary>
        /// Holds only the owner; every other field starts at its initializer value.
        /// </summary>
        internal FisterCombat(FisterPlayer owner) { this.owner = owner; }

        /// <summary>
        /// Read through the owner on each access, so a replaced sim on the player is picked up
        /// without any extra step here.
        /// </summary>
        private Sim sim { get { return owner.sim; } }

        internal void Reset()
        {
            // Drops any fall damage held back for a late parry; ResetTargets then releases the
            // grab without telling the sim.
            pendingImpactDamage = 0f;
            ResetTargets();
        }

        /// <summary>Drains the simulation's event list and resolves each one.</summary>
        internal void HandleEvents(NewMovement nm)
        {
            // snapshot then clear: a handler can push new events (e.g. a DiveImpact
            // shockwave ragdolling into a textbook crash) that must be drained too,
            // and clearing after the loop would delete them unreached.
            var events = new List<Ev>(sim.Events());
            sim.Events().Clear();
            // Count is re-read on each pass, so events appended below are reached before the
            // method returns.
            for (int i = 0; i < events.Count; i++)
            {
                var e = events[i];
                // isolate the handler: one event failing is logged and the rest
                // of the frame still resolves.
                try
                {
                    HandleEvent(nm, e);
                }
                catch (Exception ex)
                {
                    FisterPlugin.Log.LogError("event " + e.type + " handler failed: " + ex);
                }
                // events raised by a handler are resolved in this same pass.
                events.AddRange(sim.Events());
                sim.Events().Clear();
            }
        }

        #region Event handling
        /// <summary>
        /// Subscriptions only accumulate; nothing removes one.
        /// </summary>
        private static Action<Ev> EventObserved;

        /// <summary>Debug surface for tests: every simulation event, in order,
        /// before the world handler touches it.</summary>
        internal static void ObserveEvents(Action<Ev> tap) { EventObserved += tap; }

        private void HandleEvent(NewMovement nm, Ev e)
        {
            // Observers see each event before any world effect runs, including events raised by
            // earlier handlers in the same frame.
            EventObserved?.Invoke(e);
            var fx = Fx.Instance;
            // spot is the event's sim position converted to Unity space; feet is the player's
            // current foot position, used for sounds and self-centred effects.
            Vector3 spot = Units.PosToUnity(e.position);
            Vector3 feet = FisterPlayer.Feet(nm);
            switch (e.type)
            {
                case EventType.ChargeReady:
                    FisterAudio.Play("reload", feet, 0.4f, 1f);
                    FisterController.Instance.anim.TriggerChargeReady();
                    break;
                case EventType.PunchThrown:
                    FisterAudio.Play("punch", feet, 1f, 1f);
                    FisterController.Instance.anim.TriggerPunch(e.strength, owner.pitch);
                    ResolvePunch(nm, e);
                    break;
                case EventType.RocketPunchLaunch:
                    // The rocket punch launch starts a new ascent, so enemies hit by the previous
                    // one can be hit again.
                    ResetAscent();
                    fx?.GroundHop(feet, 0.6f);
                    break;
                case EventType.DiveStart:
                    // Cleared at dive start so the landing only counts hits from this dive's
                    // flight.
                    diveHitAnyone = false;
                    break;
                case EventType.DiveImpact:
                case EventType.DiveObstacle:
                    ResolveDive(nm, e, spot);
                    break;
                case EventType.AirKickStart:
                    // null for plain kicks (authored contact got them instead)
                    airKickHomingTarget = e.flag ? airKickLockTarget : null;
                    break;
                case EventType.AirKickWhiff:
                    // scaled by the window the dash actually closed at, not charge:
                    // a kick that spends its time in flight shouldn't shake like one
                    // that ends on the contact frame
                    float shakeScale = FMath.Clamp(lastAirKickScale, 0.5f, 1.5f);
                    fx?.AirKickWhiff(spot, shakeScale);
                    FisterController.Instance.anim.TriggerImpactFrame(0.04f + 0.025f * shakeScale);
                    Shake(0.25f * shakeScale);
                    break;
                case EventType.RailingStart:
                    ResetRailing();
                    FisterAudio.Play("overcharge-dash-screech", feet, 1.2f, 1f);
                    break;
                case EventType.RailingBounce:
                    sim.ScaleLaunch(Tuning.RailingBounce.Value);
                    // 1.1f/88: 88 m/s hook speed counts as one unit of reverse
                    float size = e.flag ? 2.35f : FMath.Clamp(e.value / 1.1f / 88f, 1f, 2.25f);
                    fx?.RailingBounce(spot, size);
                    FisterAudio.Play("crack", spot, 1f, 0.9f);
                    Shake(0.2f * size);
                    if (e.flag) SelfKill(nm);
                    break;
                case EventType.RailingMegaBoost:
                    fx?.MegaBoost(feet + Vector3.up * Units.S);
                    FisterAudio.Play("railing-sonic-boom", feet, 1f, 1f);
                    break;
                case EventType.GroundPunchHop:
                    sim.ScaleLaunch(Tuning.GroundHop.Value);
                    fx?.GroundHop(feet, 1f);
                    ResolveGroundHop(nm, e);
                    break;
                case EventType.ParryStart:
                    ParryReceivers(nm);
                    break;
                case EventType.ParrySuccess:
                    // The parry kind picks the launch tuning; a ground parry during an overcharge
                    // dash uses the railing reverse value instead of the plain ground one.
                    if (e.kind == ParryKind.Wall)
                    {
                        // A wall parry cancels any fall damage still held back from a ragdoll
                        // impact, so TickCombat never pays it.
                        pendingImpactDamage = 0f;
                        sim.ScaleLaunch(Tuning.WallParry.Value);
                    }
                    else if (e.kind == ParryKind.Aerial)
                    {
                        sim.ScaleLaunch(Tuning.ParryJump.Value);
                        owner.StartParryJumpFlight();
                    }
                    else if (e.kind == ParryKind.Ground && sim.IsOverchargeDashing())
                        sim.ScaleLaunch(Tuning.RailingReverse.Value);
                    else if (e.kind == ParryKind.Ground)
                        sim.ScaleLaunch(Tuning.GroundParry.Value);
                    FisterAudio.Play("parry-success", feet, 1.8f, 1f);
                    FisterController.Instance.anim.TriggerImpactFrame(0.1f);
                    fx?.Parry(feet + Vector3.up * Units.S);
                    fx?.Flash(new Color(0.6235294f, 0.8431373f, 1f), 0.35f);
                    break;
                case EventType.GrabStart:
                    ClearGrabStandIns();
                    FisterAudio.Play("grab-lunge", feet, 0.45f, 1f);
                    break;
                case EventType.GrabMiss:
                case EventType.GrabCancel:
                    ReleaseGrabbed(false);
                    break;
                case EventType.GrabThrow:
                    ResolveThrow(nm, e);
                    break;
                case EventType.PiledriverImpact:
                    ResolvePiledriver(nm, e, spot);
                    break;
                case EventType.OverchargeExplode:
                    ResolveOverchargeExplode(nm, e);
                    break;
                case EventType.RagdollImpact:
                    fx?.Impact(spot, Mathf.Min(1f, e.value / 15f));
                    FisterAudio.Play("crack", spot, Mathf.Min(1f, 0.3f + e.value / 20f), 1f);
                    // While the sim reports a late-parry window, the impact damage is added to a
                    // debt and paid by TickCombat once the window has passed; otherwise it hits at
                    // once.
                    if (sim.parryLateWindow > 0f)
                    {
                        pendingImpactDamage += e.value;
                        pendingImpactAt = owner.clock;
                    }
                    else SelfDamage(nm, e.value);
                    break;
                case EventType.SelfDamage:
                    SelfDamage(nm, e.value);
                    break;
                case EventType.Ragdoll:
                    // going ragdoll releases whatever is held
                    ReleaseGrabbed(false);
                    break;
                default:
                    // AirKickStop, RailingStop, SlideStart/Stop, Flip, AirTech,
                    // ParryEndlag, OverchargeWarning, Recover: nothing to resolve here
                    break;
            }
        }
        #endregion

        #region Parry receivers
        /// <summary>
        /// Sim emitted ParryStart; parry the first enabled parry receiver in a capsule
        /// along the camera's aim.
        /// </summary>
        private void ParryReceivers(NewMovement nm)
        {
            // The capsule starts 1.4 units up along the body's up axis and reaches 5 * Units.S
            // along the aim, with radius 1.5, on every layer, triggers included.
            var cc = nm.cc;
            Vector3 p1 = nm.transform.position + nm.transform.up * 1.4f;
            // from the camera, so a body angled toward the ground doesn't fire the
            // ray into the floor
            Vector3 dir = Quaternion.Euler(-cc.rotationX, cc.rotationY, 0f) * Vector3.forward;
            // Only the first enabled receiver in the overlap results is parried; the return below
            // ends the search after one.
            foreach (var c in Physics.OverlapCapsule(p1, p1 + dir * (5f * Units.S), 1.5f,
                                                      ~0, QueryTriggerInteraction.Collide))
            {
                var rcv = c != null ? c.GetComponent<ParryReceiver>() : null;
                if (rcv == null || !rcv.enabled) continue;
                // Receivers flagged parryHeal go through the player's own Parry, while the rest
                // only get the time controller's parry flash.
                if (rcv.parryHeal) nm.Parry(null);
                else MonoSingleton<TimeController>.Instance.ParryFlash();
                rcv.Parry();
                // Reported to the sim as a projectile parry whatever the receiver is.
                sim.MarkParrySuccessful(ParryKind.Projectile);
                FisterPlugin.Log.LogInfo("parried " + c.name);
                return;
            }
        }
        #endregion

        #region Screen shake
        /// <summary>Adds camera shake through the controller, unless screen shake is turned off.</summary>
        internal static void Shake(float intensity)
        {
            // The config check comes first, so a disabled shake never reaches the controller, and
            // a missing controller is skipped by the null check.
            if (!FisterConfig.ScreenShake.Value) return;
            FisterController.Instance?.AddShake(intensity);
        }
        #endregion

        #region Air kick target lock
        /// <summary>Homing target for an in-flight kick; settled at dash start, never changed mid-flight.</summary>
        private EnemyIdentifier airKickHomingTarget;

        /// <summary>Last enemy the aim ray hit - the lock that was on offer at the kick press.</summary>
        private EnemyIdentifier airKickLockTarget;

        /// <summary>Enemy currently under the full-charge aim ray.</summary>
        internal EnemyIdentifier AirKickLockTarget { get { return airKickLockTarget; } }
        #endregion

        #region Throw swing tracking
        /// <summary>Test tap for each throw the world applies: the thrown enemy and its launch velocity.</summary>
        private static Action<EnemyIdentifier, Vec3> ThrowObserved;

        /// <summary>Observes each throw the world applies, for tests.</summary>
        internal static void ObserveThrows(Action<EnemyIdentifier, Vec3> tap) { ThrowObserved += tap; }
        #endregion

        /// <summary>Forgets every target, hit list and tap counter.</summary>
        private void ResetTargets()
        {
            // Called from Reset; the grab is released with breakSim false, so the sim is not told
            // the grab broke.
            diveHitAnyone = false;
            airKickHomingTarget = airKickLockTarget = null;
            ReleaseGrabbed(false);
            railingHit.Clear();
            ascentHit.Clear();
            taps.Clear();
        }

        /// <summary>On grab start: forget the enemies that already took a stand-in hit, so the new grab can hit them again.</summary>
        private void ClearGrabStandIns() { grabStandIn.Clear(); }

        /// <summary>Resets the rocket-ascent hit list on phase two of rocket punch.</summary>
        private void ResetAscent() { ascentHit.Clear(); }

        /// <summary>Resets the railing hit list on dash start.</summary>
        private void ResetRailing() { railingHit.Clear(); }

        /// <summary>The player's heading yaw.</summary>
        private float Yaw { get { return owner.yaw; } }

        /// <summary>Kicks landed in the current chain.</summary>
        internal int AirKickChain => airKickChain;

        #region Punches
        /// <summary>Applies one punch hit: finishers, ragdoll juggles, light-tap staggers or a plain launch.</summary>
        private void ApplyPunchToTarget(EnemyIdentifier target, Vec3 direction, float velocity, float strength, bool critical)
        {
            // Checks run in order: finisher kill, hard-knock boost, ragdoll juggle, light-tap
            // stagger, and last a plain launch; each of the first, third and fourth returns early.
            bool ragdolled = FisterWorld.IsRagdolled(target);
            bool hardKnocked = FisterWorld.IsHardKnocked(target);
            float health = FisterWorld.Health(target);
            // Floored at 0.01 so the thresholds below stay positive; with max health 10, the
            // finish line is 2 health, or 5 when the target is hard knocked.
            float maxHealth = Mathf.Max(0.01f, FisterWorld.MaxHealth(target));
            float finishThreshold = maxHealth * 0.2f;
            // Only near-full-strength punches finish; bosses, kill-protected enemies and already
            // dead ones (health 0 or less) fall through to the launch paths.
            if (strength >= 0.95f && health > 0f && !target.isBoss && !FisterWorld.IsKillProtected(target)
                && (health <= finishThreshold || hardKnocked && health <= maxHealth * 0.5f))
            {
                FisterWorld.KillAndLaunch(target, direction.Mul(velocity));
                return;
            }

            float spin = 0f;
            // A strong punch on a hard-knocked enemy spins it; the tenfold velocity is skipped for
            // criticals, whose velocity the caller has already multiplied by 10.
            if (strength >= 0.95f && hardKnocked)
            {
                if (!critical) velocity *= 10f;
                spin = 2f;
            }

            if (ragdolled)
            {
                // Ragdolls keep the punch's horizontal direction but always get half the velocity
                // upward, ignoring direction.z; light punches halve the whole launch.
                Vec3 launch = new Vec3(direction.x * velocity, direction.y * velocity, 0.5f * velocity);
                if (strength < 0.6f) launch = launch.Mul(0.5f);
                FisterWorld.Launch(target, launch, spin, 0f, true, false);
                return;
            }

            if (strength < 0.6f)
            {
                double now = owner.clock;
                double[] tap;
                // A new chain starts when there is no record, when the last tap was over 0.65 s
                // ago, or when the chain began over 1.8 s ago; taps at 0, 0.5, 1.0 and 1.5 s reach
                // four.
                if (!taps.TryGetValue(target, out tap) || now - tap[2] > 0.65 || now - tap[1] > 1.8)
                {
                    tap = new double[] { 0d, now, now };
                    taps[target] = tap;
                }
                // The tap time is stamped before the count rises, so the next tap measures its gap
                // from this one.
                tap[2] = now;
                tap[0]++;
                if (tap[0] >= 4d)
                {
                    // every fourth tap in a chain knocks the enemy away
                    tap[0] = 0d;
                    // The fourth tap resets the count, so the chain can build again from zero
                    // without waiting for a timeout.
                    FisterWorld.Launch(target, direction.Mul(velocity * 0.5f), 0f, 1f, true, false);
                    return;
                }
                FisterWorld.Stagger(target, strength, direction.Mul(velocity * 0.5f));
                return;
            }

            // Punches of strength 0.6 and above that no earlier rule caught get the full velocity
            // along the punch direction.
            FisterWorld.Launch(target, direction.Mul(velocity), spin, 4f, true, false);
        }

        /// <summary>Finds every enemy a thrown punch reaches and hits them nearest first; a miss may hit a wall instead.</summary>
        private void ResolvePunch(NewMovement nm, Ev e)
        {
            float strength = e.strength;
            int kind = e.kind;
            bool critical = e.critical;
            bool criticalDash = kind == CriticalDashPunch;
            Vec3 origin = e.position;
            // Reach is tested against the yaw heading, while the launches below use the event's
            // own direction vector.
            Vec3 forward = FMath.YawForward(Yaw);
            Vec3 direction = e.direction;
            Vec3 velocity = sim.Velocity();
            // Strength 0.5 gives 15 + 12.5 = 27.5; closing at 20 along the heading gives
            // speedScale 1.5, so a non-critical first hit launches at 41.25.
            float baseVelocity = 15f + strength * 25f;
            float criticalScale = critical ? 10f : 1f;
            float closingSpeed = Mathf.Max(0f, forward.Dot(velocity));
            float speedScale = 1f + closingSpeed / 20f * 0.5f;
            float range = criticalDash ? 18f : 5f;
            // The full arc is halved before the cosine: a normal punch gives cos(1.178), about
            // 0.38, and a critical dash gives cos(0.471), about 0.89.
            float arcCos = FMath.Cos((criticalDash ? 0.9424779f : 2.3561945f) / 2f);

            var hits = new List<Hit>();
            // The search radius is padded by 12 so large or tall bodies whose centre lies beyond
            // the reach still get the finer test below.
            foreach (var ent in FisterWorld.Targets(origin, range + 12f))
            {
                // Ragdolled bodies count as wider targets, which widens both the cone distance and
                // the dash lane by 0.5.
                float hitRadius = FisterWorld.IsRagdolled(ent) ? 1f : 0.5f;
                Vec3 centre = FisterWorld.BodyCentre(ent);
                // Bodies taller than the default gain reach and lane width; a half-height of 2
                // adds 0.7.
                float allowance = Mathf.Max(0f, BodyHalfHeight(ent) - 1.3f);
                float distance;
                bool reaches = PunchReaches(origin, forward, centre, allowance, hitRadius, range, arcCos, criticalDash, out distance);
                if (!reaches && FisterWorld.IsHeavy(ent))
                {
                    // large bodies: try the nearest point of the body instead of its centre
                    Vec3 nearest = FisterWorld.NearestBodyPoint(ent, origin);
                    if (PunchReaches(origin, forward, nearest, 0f, hitRadius, range, arcCos, criticalDash, out distance))
                    {
                        reaches = true;
                        centre = nearest;
                    }
                }
                // A body only counts when FisterWorld.ClearLine passes between the origin and the
                // chosen test point.
                if (reaches && FisterWorld.ClearLine(origin, centre, ent))
                    hits.Add(new Hit { ent = ent, distance = distance, centre = centre });
            }

            // Nearest first matters for the falloff below; for a critical dash the distance is the
            // forward distance, and only that single nearest body is kept.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            if (criticalDash && hits.Count > 1)
                hits.RemoveRange(1, hits.Count - 1);

            int landed = 0;
            foreach (var hit in hits)
            {
                // Each later hit loses 20 percent, floored at 20 percent: 1, 0.8, 0.6, 0.4, 0.2,
                // 0.2 and so on.
                float falloff = Mathf.Max(0.2f, 1f - 0.2f * landed);
                float hitVelocity = baseVelocity * criticalScale * speedScale * falloff;
                landed++;
                FisterWorld.PunchContact(hit.ent, strength, critical || criticalDash);

                bool handled = false;
                // With the event flag set, bodies in a narrow box straight ahead (up to 4.25
                // forward, 0.95 to the side, height from -0.75 to 2.85) get special handling
                // instead of the normal hit.
                if (e.flag)
                {
                    Vec3 offset = hit.centre.Sub(origin);
                    float along = offset.x * forward.x + offset.y * forward.y;
                    float side = FMath.Hypot(offset.x - forward.x * along, offset.y - forward.y * along);
                    float height = offset.z - 0.08f;
                    if (along <= 4.25f && side <= 0.95f && height >= -0.75f && height <= 2.85f)
                    {
                        handled = true;
                        if (FisterWorld.IsClearlyAirborne(hit.ent))
                        {
                            // A clearly airborne body in that box is killed and sent straight up.
                            FisterWorld.KillAndLaunch(hit.ent, new Vec3(0f, 0f, 111.111115f));
                            FisterAudio.Play("successful-100-punch", FisterPlayer.Feet(nm), 1f, 1f);
                        }
                        else if (kind == UppercutPunch)
                        {
                            // An uppercut carries the target with the player's horizontal velocity
                            // (30 percent, 45 percent on a critical) and lifts it above the
                            // player's upward speed.
                            float carry = critical ? 0.45f : 0.3f;
                            float lift = critical ? 6f : 3f;
                            FisterWorld.Launch(hit.ent, new Vec3(velocity.x * carry, velocity.y * carry, Mathf.Max(0f, velocity.z) + lift), 0f, 3f, true, false);
                        }
                        else
                        {
                            // Other punches in the box push only 30 percent horizontally while
                            // keeping the full vertical part of the direction.
                            ApplyPunchToTarget(hit.ent, new Vec3(direction.x * 0.3f, direction.y * 0.3f, direction.z), hitVelocity, strength, critical);
                        }
                    }
                }
                if (!handled)
                    ApplyPunchToTarget(hit.ent, direction, hitVelocity, strength, critical);
            }

            float fxStrength = FMath.Clamp01(strength);
            foreach (var hit in hits)
            {
                // Normalizing a near-zero offset leaves a short vector, so hits at the origin fall
                // back to the heading for the effect direction.
                Vec3 toHit = hit.centre.Sub(origin).Normalized();
                if (toHit.Length() < 0.5f) toHit = forward;
                Fx.Instance?.PunchHit(Units.PosToUnity(hit.centre), Units.DirToUnity(toHit), fxStrength);
            }

            // Only light punches that land add shake here: strength 0.3 adds 0.05 + 0.04 = 0.09.
            if (landed > 0 && strength > 0f && strength < 0.6f)
                Shake(0.05f + 0.08f * Mathf.Min(1f, strength / 0.6f));
            if (landed > 0 && critical)
            {
                Fx.Instance?.CriticalIcon();
                FisterAudio.Play("criticalhit", FisterPlayer.Feet(nm), 1f, 1f);
            }

            // Strength 0 gives 0.3 and strength 1 gives 0.75; the same volume is used for a landed
            // hit and for a wall punch.
            float volume = Mathf.Max((0.5f + 0.5f * strength) * 0.6f, Mathf.Min(1f, 0.3f + 0.45f * strength));
            if (landed > 0)
            {
                FisterAudio.Play("crack", FisterPlayer.Feet(nm), volume, 1f);
                // A landed full-strength punch refills the punch charge and skips the wall test.
                if (strength >= 1f) sim.GrantInstantPunchCharge();
                return;
            }

            // nobody hit: the punch may land on a wall
            RaycastHit wall;
            // The wall ray runs 5 * Units.S along the punch direction against environment geometry
            // only, ignoring triggers.
            if (kind != UppercutPunch
                && Physics.Raycast(Units.PosToUnity(origin), Units.DirToUnity(direction), out wall, 5f * Units.S,
                                   LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
            {
                FisterAudio.Play("crack", wall.point, volume, 1f);
                Fx.Instance?.WallPunch(wall.point, strength);
                var breakable = wall.collider.GetComponentInParent<Breakable>();
                // A breakable breaks if it is weak or the punch is strong, unless it is flagged
                // unbreakable, precision-only or special-case-only.
                if (breakable != null && (breakable.weak || strength >= 0.6f)
                    && !breakable.unbreakable && !breakable.precisionOnly && !breakable.specialCaseOnly)
                {
                    breakable.Break();
                    return;
                }
                var glass = wall.collider.GetComponentInParent<Glass>();
                if (strength >= 0.6f && glass != null && !glass.broken)
                {
                    glass.Shatter();
                    return;
                }
                // Recoil only applies when the wall was neither broken nor shattered, since both
                // of those paths return first.
                sim.ApplyWallPunchRecoil(strength);
            }
        }

        /// <summary>Whether a punch from origin reaches centre: a narrow lane for a critical dash, otherwise a cone or a short lane in front.</summary>
        private static bool PunchReaches(Vec3 origin, Vec3 forward, Vec3 centre, float bodyAllowance, float hitRadius,
                                         float range, float arcCos, bool criticalDash, out float hitDistance)
        {
            Vec3 offset = centre.Sub(origin);
            float distance = offset.Length();
            float along = offset.x * forward.x + offset.y * forward.y;
            float side = FMath.Hypot(offset.x - forward.x * along, offset.y - forward.y * along);
            // A critical dash reports forward distance so sorting favours what lies furthest down
            // the lane's near end; other punches report straight-line distance.
            hitDistance = criticalDash ? along : distance;
            if (criticalDash)
            {
                // The dash lane is 2.2 wide to each side plus the ragdoll and tall-body
                // allowances, and it only counts bodies strictly ahead of the origin.
                float width = 2.2f + (hitRadius - 0.5f) + bodyAllowance;
                return along > 0f && along <= range + bodyAllowance
                    && Mathf.Abs(offset.z) <= 2.5f + bodyAllowance && side <= width;
            }
            // The cone needs a nonzero distance and the forward share of the offset above the arc
            // cosine; a body 3 away with 2 forward has 0.67, inside a normal punch's 0.38.
            bool inCone = distance > 0.001f && distance <= range + (hitRadius - 0.5f) + bodyAllowance && along / distance > arcCos;
            // The lane catches bodies the cone misses at close range: it starts 0.2 behind,
            // reaches range forward and extends 1.33 to each side.
            bool inLane = along >= -0.2f && along <= range + bodyAllowance
                && side <= 1.3299999f + bodyAllowance && Mathf.Abs(offset.z) <= 2f + bodyAllowance;
            return inCone || inLane;
        }
        #endregion

        #region Helpers

        /// <summary>Body half-height from the collider centre, clamped to a sane capsule range.</summary>
        private static float BodyHalfHeight(EnemyIdentifier eid)
        {
            // The height between the collider centre and the transform is floored at 0.5 Unity
            // units, then converted by Units.S and clamped to 0.4 through 6.
            var c = FisterWorld.CentreUnity(eid);
            return Mathf.Clamp(Mathf.Max(0.5f, c.y - eid.transform.position.y) / Units.S, 0.4f, 6f);
        }

        /// <summary>Distance from a point to the segment a-b, ignoring vertical offsets within halfHeight.</summary>
        private static float DistanceToSegment(Vec3 pt, Vec3 a, Vec3 b, float halfHeight)
        {
            Vec3 segment = b.Sub(a);
            float lengthSq = segment.Dot(segment);
            // t is the clamped projection onto the segment; a segment shorter than 1e-4 in length
            // collapses to its start point.
            float t = lengthSq > 1e-8f ? FMath.Clamp01(pt.Sub(a).Dot(segment) / lengthSq) : 0f;
            Vec3 closest = a.Add(segment.Mul(t));
            float dz = pt.z - closest.z;
            // Vertical slack: a point 2 above the closest point with halfHeight 1.5 counts as 0.5
            // above, and any offset inside the slack counts as 0.
            dz = dz > 0f ? Mathf.Max(0f, dz - halfHeight) : Mathf.Min(0f, dz + halfHeight);
            float dx = pt.x - closest.x;
            float dy = pt.y - closest.y;
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        #endregion

        #region Area hits
        /// <summary>Knocks everyone inside the ring outward; those right at the centre die. Returns whether anyone was hit.</summary>
        private bool ResolveShockwave(Vec3 centre, float charge)
        {
            // Charge 0 gives a radius of 5 and charge 1 gives 12; targets are searched 4 further
            // out and then filtered by flat distance.
            float radius = 5f + 7f * charge;
            bool hitAnyone = false;
            foreach (var ent in FisterWorld.Targets(centre, radius + 4f))
            {
                Vec3 offset = FisterWorld.BodyCentre(ent).Sub(centre);
                // Bodies more than 4 plus their half-height above or below the centre are skipped,
                // whatever their flat distance.
                if (Mathf.Abs(offset.z) > 4f + BodyHalfHeight(ent)) continue;
                float flat = FMath.Hypot(offset.x, offset.y);
                if (flat >= radius) continue;
                hitAnyone = true;
                // Within 0.75 of the centre the body is killed and launched up; beyond that the
                // push falls off linearly, for example 16.25 * 0.5 = 8.125 outward at half the
                // radius, with 18 percent of that upward.
                if (flat < 0.75f)
                {
                    FisterWorld.KillAndLaunch(ent, new Vec3(0f, 0f, 10f));
                }
                else
                {
                    float force = 16.25f * (1f - flat / radius);
                    Vec3 outward = new Vec3(offset.x, offset.y, 0f).Normalized();
                    FisterWorld.Launch(ent, new Vec3(outward.x * force, outward.y * force, force * 0.18f), 2f, 4f, true, false);
                }
            }
            return hitAnyone;
        }

        /// <summary>Dive landing: crushes whoever is underneath, then sends out a shockwave.</summary>
        private void ResolveDive(NewMovement nm, Ev e, Vector3 at)
        {
            // The shockwave uses 60 percent of the event value, so a full charge of 1 gives a ring
            // of radius 9.2.
            float charge = e.value * 0.6f;
            // Starts from the in-flight sweep result, so an enemy crushed during the fall counts
            // even if nobody is under the landing.
            bool hitAnyone = diveHitAnyone;
            foreach (var ent in FisterWorld.Targets(e.position, 6f))
            {
                Vec3 centre = FisterWorld.BodyCentre(ent);
                // Only bodies within 2 horizontally and within 4 plus half-height vertically are
                // crushed directly.
                if (FMath.Hypot(centre.x - e.position.x, centre.y - e.position.y) > 2f
                    || Mathf.Abs(centre.z - e.position.z) > 4f + BodyHalfHeight(ent))
                    continue;
                if (ent.isBoss || !FisterWorld.CanLaunch(ent))
                    FisterWorld.StandInImpact(ent, new Vec3(0f, 0f, 40f));
                else
                    FisterWorld.KillAndLaunch(ent, new Vec3(0f, 0f, 12f));
                hitAnyone = true;
            }
            // The shockwave call comes first in the expression, so it runs on every landing and
            // its result is merged with the crush and flight hits.
            hitAnyone = ResolveShockwave(e.position, charge) | hitAnyone;
            Fx.Instance?.DiveLand(at, charge);
            FisterAudio.Play("crack", at, 0.8f + 0.4f * charge, 1f);
            Shake(0.3f + 0.4f * charge);
            // The sim gets the combined hit result; any hit also refills the punch charge.
            sim.ResolveDiveImpact(hitAnyone);
            if (hitAnyone) sim.GrantInstantPunchCharge();
        }

        /// <summary>Ground punch hop: pops standing enemies nearby upward.</summary>
        private void ResolveGroundHop(NewMovement nm, Ev e)
        {
            foreach (var ent in FisterWorld.Targets(e.position, 3.5f))
            {
                // Ragdolled bodies are left alone; the rest are pushed upward by 12 times the
                // closeness, so 1.75 away gives 6.
                if (FisterWorld.IsRagdolled(ent)) continue;
                float distance = FisterWorld.BodyCentre(ent).Sub(e.position).Length();
                if (distance >= 3.5f) continue;
                FisterWorld.Push(ent, new Vec3(0f, 0f, 12f * (1f - distance / 3.5f)));
            }
        }

        /// <summary>Overcharge detonation: blasts everyone around outward and kills the player.</summary>
        private void ResolveOverchargeExplode(NewMovement nm, Ev e)
        {
            Vector3 feet = FisterPlayer.Feet(nm);
            Fx.Instance?.Explode(feet + Vector3.up * Units.S);
            FisterAudio.Play("explode", feet, 1f, 1f);
            Shake(1f);
            // Within 8 units the outward push is 800 * (0.3 + 0.7 * falloff) / 72: about 11.1 at
            // the centre and 7.2 at 4 away, with lift 300 * falloff / 72, about 4.2 and 2.1.
            foreach (var ent in FisterWorld.Targets(e.position, 8f))
            {
                Vec3 offset = FisterWorld.BodyCentre(ent).Sub(e.position);
                float distance = offset.Length();
                if (distance >= 8f) continue;
                float falloff = 1f - distance / 8f;
                Vec3 outward = new Vec3(offset.x, offset.y, 0f).Normalized();
                float push = 800f * (0.3f + 0.7f * falloff) / 72f;
                FisterWorld.Launch(ent, new Vec3(outward.x * push, outward.y * push, 300f * falloff / 72f), 3f, 0f, true, false);
            }
            // The player dies, or only ragdolls when lethal self moves are off, after the blast
            // has been applied.
            SelfKill(nm);
        }
        #endregion

        #region Grab
        /// <summary>Throws the held enemy along the event's direction.</summary>
        private void ResolveThrow(NewMovement nm, Ev e)
        {
            // A flagged throw event, or one with nothing held, changes nothing; the held enemy
            // stays held in the flagged case.
            if (grabbed == null || e.flag) return;
            FisterWorld.SetGrabbed(grabbed, false);
            // The launch is the event direction scaled by the event value and the throw tuning;
            // observers get the same vector that was applied.
            Vec3 launch = e.direction.Mul(e.value * Tuning.Throw.Value);
            FisterWorld.Launch(grabbed, launch, 2.2f, 2f, false, true);
            ThrowObserved?.Invoke(grabbed, launch);
            grabbed = null;
        }

        /// <summary>Piledriver landing: kills the held enemy and sends out a shockwave.</summary>
        private void ResolvePiledriver(NewMovement nm, Ev e, Vector3 at)
        {
            // The held enemy is released before the kill; the shockwave, charge refill and effects
            // run even when nothing was held.
            if (grabbed != null)
            {
                FisterWorld.SetGrabbed(grabbed, false);
                FisterWorld.KillAndLaunch(grabbed, new Vec3(0f, 0f, 6f));
            }
            grabbed = null;
            ResolveShockwave(e.position, e.value);
            sim.GrantInstantPunchCharge();
            Fx.Instance?.DiveLand(at, e.value);
            FisterAudio.Play("crack", at, 1.2f, 1f);
            Shake(0.3f + 0.4f * e.value);
        }

        /// <summary>Lets go of the held enemy; optionally tells the sim the grab broke.</summary>
        internal void ReleaseGrabbed(bool breakSim)
        {
            // Clears the world-side grab flag before dropping the reference, so the enemy is not
            // left marked as grabbed.
            if (grabbed != null)
                FisterWorld.SetGrabbed(grabbed, false);
            grabbed = null;
            // Only paths where the grab ended on the world side pass true, so the sim learns the
            // hold is gone.
            if (breakSim)
                sim.OnGrabBroken();
        }
        #endregion

        #region Per-frame combat
        /// <summary>Per-frame sweeps for the moves that hit while they travel: grabs, dives, air kicks, railing dashes, rocket ascents and the full-charge aim lock.</summary>
        internal void TickCombat(NewMovement nm)
        {
            // Any grounded tick allows a later kick hit to start a fresh chain once the chain
            // window has passed.
            if (sim.IsGrounded()) landedSinceKick = true;

            // fall damage held back for a late parry is paid once the window has passed
            if (pendingImpactDamage > 0f && owner.clock - pendingImpactAt >= sim.parryLateWindow)
            {
                float owed = pendingImpactDamage;
                pendingImpactDamage = 0f;
                SelfDamage(nm, owed);
            }

            bool grabbing = sim.IsGrabbing();
            // A piledrive counts as holding only while an enemy is still held here.
            bool holding = sim.IsHoldingGrabbed() || sim.IsPiledriving() && grabbed != null;
            bool diving = sim.IsRocketPunchDiving();
            bool kicking = sim.IsAirKickDashing();
            bool railing = sim.IsOverchargeDashing();
            // The ascent sweep waits until the ascent timer reaches 0.05.
            bool ascending = sim.IsRocketPunchAscending() && sim.RocketAscentTimer() >= 0.05f;
            bool aiming = sim.Charge() >= 1f && sim.IsAirborneForFullChargePunch();
            // Clearing the candidate whenever the full-charge aim is not active keeps a stale lock
            // from carrying over.
            if (!aiming) sim.SetAirKickLockCandidate(false);
            // Nothing below runs unless at least one sweeping move or the aim is active.
            if (!grabbing && !holding && !diving && !kicking && !railing && !ascending && !aiming) return;

            Vec3 pos = owner.lastEnv.position;
            Vec3 vel = sim.Velocity();
            Vec3 forward = FMath.YawForward(Yaw);
            // next is the position one tick ahead at the current velocity, scaled by the owner's
            // travel scale; the sweeps test bodies against the segment from pos to next.
            Vec3 next = pos.Add(vel.Mul(FisterPlayer.DT * owner.TravelScale()));
            // The target search covers the distance travelled this tick plus 8, so fast moves
            // don't skip bodies between ticks.
            float sweep = vel.Length() * FisterPlayer.DT + 8f;

            if (holding)
            {
                // A dead enemy stays held only while it is listed in FisterWorld.Victims;
                // otherwise the grab is broken and the sim is told.
                if (grabbed == null || grabbed.dead && !FisterWorld.Victims.ContainsKey(grabbed))
                    ReleaseGrabbed(true);
                else
                    FisterWorld.Hold(grabbed, new Vec3(pos.x + forward.x * 0.8f, pos.y + forward.y * 0.8f, pos.z + 1.5f), vel);
            }

            // A grab in progress only searches until it catches something.
            if (grabbing && grabbed == null)
                TickGrab(pos, forward);

            if (diving)
            {
                foreach (var ent in FisterWorld.Targets(pos, sweep, sweepBuffer))
                {
                    if (DistanceToSegment(FisterWorld.BodyCentre(ent), pos, next, 0.65f + BodyHalfHeight(ent)) > 1f) continue;
                    if (!FisterWorld.CanLaunch(ent) || ent.isBoss)
                        FisterWorld.StandInImpact(ent, vel);
                    else
                        FisterWorld.KillAndLaunch(ent, new Vec3(vel.x * 0.3f, vel.y * 0.3f, 8f));
                    diveHitAnyone = true;
                }
            }

            // A projectile redirected by the kick ends this tick's sweeps, so railing, ascent and
            // aim lock skip the frame.
            if (kicking && !TickAirKick(nm, pos, next, sweep))
                return;

            if (railing)
                TickRailing(nm, pos, next, sweep);

            if (ascending)
                TickAscent(pos, next, vel, sweep);

            if (aiming)
                TickAimLock(pos);
        }

        /// <summary>Catches the nearest enemy in the grab arc, or gives a stand-in hit to one that can't be held.</summary>
        private void TickGrab(Vec3 pos, Vec3 forward)
        {
            EnemyIdentifier best = null;
            float bestDistance = 1e9f;
            foreach (var ent in FisterWorld.Targets(pos, 8f))
            {
                Vec3 centre = FisterWorld.BodyCentre(ent);
                Vec3 offset = centre.Sub(pos);
                // Grabs started in the air, or aimed at ragdolls, use the wider reach, arc and
                // vertical limits and measure 3D distance instead of flat distance.
                bool wide = sim.GrabStartedAirborne() || FisterWorld.IsRagdolled(ent);
                float reach = wide ? 4.75f : 4f;
                // The normal arc allows about 45 degrees to each side (cosine 0.71); the wide one
                // allows about 57.5 (cosine 0.54).
                float halfArc = (wide ? 2.0071287f : 1.5707964f) / 2f;
                float vertical = (wide ? 6f : 3f) + Mathf.Max(0f, BodyHalfHeight(ent) - 1.3f);
                float distance = wide ? offset.Length() : FMath.Hypot(offset.x, offset.y);
                if (distance > reach || distance < 0.001f || Mathf.Abs(offset.z) > vertical) continue;
                float flat = FMath.Hypot(offset.x, offset.y);
                // A body straight above or below counts as fully in front.
                float facing = flat > 0.001f ? (offset.x * forward.x + offset.y * forward.y) / flat : 1f;
                if (facing < FMath.Cos(halfArc) || distance >= bestDistance || !FisterWorld.ClearLine(pos, centre)) continue;
                best = ent;
                bestDistance = distance;
            }

            if (best != null && FisterWorld.Grab(best))
            {
                sim.OnGrabCaught();
                grabbed = best;
            }
            else if (best != null && !grabStandIn.Contains(best))
            {
                grabStandIn.Add(best);
                FisterWorld.StandInImpact(best, forward.Mul(15f));
            }
        }

        /// <summary>Air kick dash: steers toward the homing target, hits the nearest enemy on the path, or redirects a projectile. Returns false when a projectile ended the frame.</summary>
        private bool TickAirKick(NewMovement nm, Vec3 pos, Vec3 next, float sweep)
        {
            // Stored every kicking tick so the whiff event uses the scale the dash actually ended
            // at.
            lastAirKickScale = sim.AirKickImpactScale();
            EnemyIdentifier homing = airKickHomingTarget;
            if (homing != null)
            {
                // The homing target counts as live while it is active, alive or a listed victim,
                // and in clear line of sight; the sim receives the result every tick.
                bool live = homing.gameObject.activeInHierarchy
                    && (!homing.dead || FisterWorld.Victims.ContainsKey(homing))
                    && FisterWorld.ClearLine(pos, FisterWorld.BodyCentre(homing));
                sim.SetAirKickHomingTarget(live, FisterWorld.BodyCentre(homing));
            }

            EnemyIdentifier hit = null;
            float hitDistance = 1e9f;
            foreach (var ent in FisterWorld.Targets(pos, sweep, sweepBuffer))
            {
                Vec3 centre = FisterWorld.BodyCentre(ent);
                // A body is on the path within 2.65, plus 0.65 and any extra height of vertical
                // slack; bodies outside that are skipped unless they are heavy and graze it.
                if (DistanceToSegment(centre, pos, next, 0.65f + Mathf.Max(0f, BodyHalfHeight(ent) - 1.3f)) > 2.65f)
                {
                    // large bodies: test the body's nearest point from both ends and the middle of the path
                    bool grazed = false;
                    if (FisterWorld.IsHeavy(ent))
                    {
                        // Heavy bodies are tested at their nearest point from the path's start,
                        // end and midpoint, so a long body beside the path can still be hit.
                        foreach (Vec3 probe in new[] { pos, next, pos.Add(next).Mul(0.5f) })
                        {
                            if (DistanceToSegment(FisterWorld.NearestBodyPoint(ent, probe), pos, next, 0.65f) <= 2.65f)
                            {
                                grazed = true;
                                break;
                            }
                        }
                    }
                    if (!grazed) continue;
                }
                // Of the bodies on the path, the one whose centre is closest to the current
                // position is kicked.
                float distance = centre.Sub(pos).Length();
                if (distance < hitDistance)
                {
                    hit = ent;
                    hitDistance = distance;
                }
            }

            if (hit == null)
            {
                // Projectiles are only checked when no enemy was hit; friendly, already parried,
                // unparryable, undeflectable and player projectiles are skipped, and only the
                // first on the path is taken.
                for (int i = 0; i < ParryReturn.Live.Count; i++)
                {
                    Projectile proj = ParryReturn.Live[i];
                    if (proj == null || proj.friendly || proj.parried || proj.unparryable || proj.undeflectable || proj.playerBullet) continue;
                    if (DistanceToSegment(Units.PosToSim(proj.transform.position), pos, next, 0.65f) > 2.65f) continue;
                    Vec3 kickDirection = sim.AirKickDirection();
                    Vec3 kickVelocity = sim.Velocity();
                    Defense.ParryProjectile(proj);
                    sim.StopAirKickDash();
                    Vec3 back = new Vec3(kickDirection.x, kickDirection.y, 0f).Normalized();
                    // After a redirect the dash stops and the player bounces 4 back against the
                    // kick's horizontal direction, keeping 15 percent of the vertical speed.
                    sim.SetVelocity(new Vec3(-back.x * 4f, -back.y * 4f, kickVelocity.z * 0.15f));
                    sim.MarkParrySuccessful(ParryKind.Projectile);
                    FisterAudio.Play("successful-100-punch", FisterPlayer.Feet(nm), 1f, 1f);
                    Fx.Instance?.AirKickHit(proj.transform.position, 1f);
                    FisterPlugin.Log.LogInfo("air kick redirected " + proj.name);
                    return false;
                }
            }

            if (hit != null)
            {
                float scale = sim.AirKickImpactScale();
                // Hard-knocked targets take at least scale 1 however early the kick connected.
                if (FisterWorld.IsHardKnocked(hit)) scale = Mathf.Max(scale, 1f);
                Vec3 kickDirection = sim.AirKickDirection();
                float now = Time.time;
                // A hit chains when a chain is running and either the player hasn't touched ground
                // since the last hit or the last hit is within the configured window.
                bool chained = airKickChain > 0
                    && (!landedSinceKick || now - lastKickHitTime <= FisterConfig.AirKickChainWindow.Value);
                airKickChain = chained ? airKickChain + 1 : 1;
                lastKickHitTime = now;
                landedSinceKick = false;
                FisterWorld.AirKickContact(hit, scale, airKickChain);
                // Scale 1 with the config multiplier at 1 gives 400; the launch never drops below
                // 1.1 times 40 times the enemy launch tuning.
                float launch = 28800f * scale / 72f * FisterConfig.AirKickLaunch.Value;
                float minLaunch = 40f * Tuning.EnemyLaunch.Value;
                FisterWorld.Launch(hit, kickDirection.Normalized().Mul(Mathf.Max(launch, minLaunch * 1.1f)), 2f, 4f, false, false);
                sim.OnAirKickHit();
                FisterAudio.Play("criticalhit", FisterPlayer.Feet(nm), 1f, 1f);
                float fxScale = FMath.Clamp(scale, 0.5f, 1.5f);
                Fx.Instance?.AirKickHit(FisterWorld.CentreUnity(hit), fxScale);
                FisterController.Instance.anim.TriggerImpactFrame(0.04f + 0.025f * scale);
                Shake(0.3f * fxScale);
                // The homing target is cleared after a hit, so later ticks of the same dash don't
                // steer toward it.
                airKickHomingTarget = null;
            }
            return true;
        }

        /// <summary>Overcharge railing dash: hits each enemy on the path once, harder the longer the dash was charged.</summary>
        private void TickRailing(NewMovement nm, Vec3 pos, Vec3 next, float sweep)
        {
            Vec3 dashDirection = sim.OverchargeDashDirection();
            float chargeTime = sim.OverchargeDashLaunchChargeTime();
            float progress = Sim.RailingTuningProgress(chargeTime);
            foreach (var ent in FisterWorld.Targets(pos, sweep, sweepBuffer))
            {
                // The dash state is rechecked for each body, so bodies later in the same sweep are
                // skipped once the dash has ended.
                if (!sim.IsOverchargeDashing() || railingHit.Contains(ent)) continue;
                Vec3 centre = FisterWorld.BodyCentre(ent);
                if (DistanceToSegment(centre, pos, next, 0.85f + Mathf.Max(0f, BodyHalfHeight(ent) - 1.3f)) > 2.4f
                    || !FisterWorld.ClearLine(pos, centre))
                    continue;
                railingHit.Add(ent);
                Vector3 at = Units.PosToUnity(centre);

                // A dash charged for 10 seconds or more kills any non-boss outright and sends it
                // flying along the dash.
                if (chargeTime >= 10f && !ent.isBoss)
                {
                    FisterWorld.KillAndLaunch(ent, new Vec3(dashDirection.x * 230f, dashDirection.y * 230f, 70f));
                    FisterAudio.Play("disintegrated", FisterPlayer.Feet(nm), 2f, 1f);
                    Fx.Instance?.RailingHit(at, 2.35f);
                    sim.OnRailingHit(true);
                    sim.GrantInstantPunchCharge();
                    continue;
                }

                if (sim.IsOverchargeDashMegaBoosted())
                {
                    FisterWorld.Launch(ent, dashDirection.Mul(400f), 2f, 4f, true, false);
                }
                else
                {
                    // Weaker dashes scale by the sim's tuning progress: at 0.5 that is 152.5
                    // horizontal, 45 vertical and 105 damage; spin only starts above 3 seconds of
                    // charge.
                    float horizontal = FMath.Lerp(75f, 230f, progress);
                    float vertical = FMath.Lerp(20f, 70f, progress);
                    float spin = chargeTime > 3f ? FMath.Lerp(2f, 4.5f, progress) : 0f;
                    FisterWorld.Damage(ent, FMath.Lerp(40f, 170f, progress), false);
                    FisterWorld.Launch(ent, new Vec3(dashDirection.x * horizontal, dashDirection.y * horizontal, vertical),
                                       spin, FMath.Lerp(1f, 2.4f, progress) * 2f, true, false);
                }
                FisterAudio.Play("criticalhit", FisterPlayer.Feet(nm), 1f, 1f);
                // The effect size follows the dash speed over 88, clamped to 1 through 2.25, or
                // 2.35 when mega-boosted, as with the bounce event.
                float size = sim.IsOverchargeDashMegaBoosted() ? 2.35f : FMath.Clamp(sim.OverchargeDashSpeed() / 88f, 1f, 2.25f);
                Fx.Instance?.RailingHit(at, size);
                sim.OnRailingHit(false);
                sim.GrantInstantPunchCharge();
            }
        }

        /// <summary>Rocket punch ascent: hits each enemy on the path once, killing airborne ones outright.</summary>
        private void TickAscent(Vec3 pos, Vec3 next, Vec3 vel, float sweep)
        {
            float charge = sim.RocketAscentCharge();
            foreach (var ent in FisterWorld.Targets(pos, sweep, sweepBuffer))
            {
                if (ascentHit.Contains(ent)
                    || DistanceToSegment(FisterWorld.BodyCentre(ent), pos, next, 0.65f + Mathf.Max(0f, BodyHalfHeight(ent) - 1.3f)) > 1.5f)
                    continue;
                ascentHit.Add(ent);
                // Clearly airborne non-bosses are killed and launched straight up; others take
                // damage and a launch.
                if (FisterWorld.IsClearlyAirborne(ent) && !ent.isBoss)
                {
                    FisterWorld.KillAndLaunch(ent, new Vec3(0f, 0f, 111.111115f));
                    continue;
                }
                float speed = vel.Length();
                // Charge 0.5 at speed 35 gives 1500 * 1 * 1 / 72, about 20.8.
                float force = 1500f * (0.5f + charge) * (0.5f + 0.5f * speed / 35f) / 72f;
                Vec3 launch = vel.Normalized();
                // The direction's vertical part is raised to at least 0.5 before renormalizing, so
                // ascent hits always lift.
                launch.z = Mathf.Max(launch.z, 0.5f);
                launch = launch.Normalized().Mul(force);
                FisterWorld.Damage(ent, 15f + 20f * charge, false);
                FisterWorld.Launch(ent, launch, 2f, 3.75f, true, false);
                FisterAudio.Play("crack", FisterWorld.CentreUnity(ent), 1f, 1f);
            }
        }

        /// <summary>Full-charge aim: the nearest enemy along the aim ray becomes the air kick lock; it counts as a candidate once it holds for two frames.</summary>
        private void TickAimLock(Vec3 pos)
        {
            Vec3 aim = FMath.AimDirection(Yaw, owner.pitch);
            // The aim ray starts 0.9 above the player's sim position and runs along the yaw and
            // pitch aim.
            Vec3 eye = new Vec3(pos.x, pos.y, pos.z + 0.9f);
            EnemyIdentifier found = null;
            // Starts at 192 as both the search radius and the far limit; each accepted body
            // shrinks it, so only nearer bodies can replace the current pick.
            float nearest = 192f;
            foreach (var ent in FisterWorld.Targets(pos, 192f))
            {
                Vec3 centre = FisterWorld.BodyCentre(ent);
                float along = centre.Sub(eye).Dot(aim);
                if (along <= 0f || along >= nearest) continue;
                Vec3 onRay = eye.Add(aim.Mul(along));
                // Bodies count within 1.2 of the ray, plus 0.6 for ragdolls and any extra height
                // beyond the default half-height.
                float radius = 1.2f + (FisterWorld.IsRagdolled(ent) ? 0.6f : 0f) + Mathf.Max(0f, BodyHalfHeight(ent) - 1.3f);
                if (centre.Sub(onRay).Length() <= radius && FisterWorld.ClearLine(eye, centre))
                {
                    found = ent;
                    nearest = along;
                }
            }
            // The candidate flag is only raised when the same enemy was found on the previous
            // aiming tick, so a lock needs two ticks in a row.
            sim.SetAirKickLockCandidate(found != null && found == airKickLockTarget);
            airKickLockTarget = found;
        }
        #endregion

        #region Self damage
        /// <summary>Hurts the player by the given fighter health, converted to the game's scale.</summary>
        internal static void SelfDamage(NewMovement nm, float fisterHp)
        {
            // Fighter health converts at half: 30 becomes 15; anything under 1 rounds to 0 and
            // does nothing, as does a dead player.
            int damage = Mathf.RoundToInt(fisterHp * 100f / 200f);
            if (damage <= 0 || nm.dead) return;
            // The guard flag is raised only around GetHurt and cleared in finally, even if GetHurt
            // throws.
            SelfDamageGuard.Active = true;
            try
            {
                nm.GetHurt(damage, false, 1f, false, false, 0.35f, false);
            }
            finally
            {
                SelfDamageGuard.Active = false;
            }
        }

        /// <summary>Kills the player, or only ragdolls them when lethal self moves are turned off.</summary>
        internal static void SelfKill(NewMovement nm)
        {
            // With lethal self moves off, the player ragdolls for 3 seconds instead of taking
            // damage.
            if (!FisterConfig.LethalSelfMoves.Value)
            {
                FisterController.Instance.player.sim.EnterRagdoll(3f, true);
                return;
            }
            SelfDamageGuard.Active = true;
            try
            {
                // 1000 damage, with the last GetHurt argument set to true, unlike the one in
                // SelfDamage.
                nm.GetHurt(1000, false, 1f, false, false, 0.35f, true);
            }
            finally
            {
                SelfDamageGuard.Active = false;
            }
        }
        #endregion

        /// <summary>
        /// One punch candidate: the enemy, its sort distance and the point that was tested, which
        /// is either the body centre or a heavy body's nearest point.
        /// </summary>
        private struct Hit
        {
            internal EnemyIdentifier ent;
            internal float distance;
            internal Vec3 centre;
        }
    }
}
