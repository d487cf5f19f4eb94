/*
 * Drives the player body from a deterministic Sim instead of the game's own movement. On each
 * FixedStep it reads the physics contacts collected by ContactProbe and derives a blocking wall
 * from them. It then runs the Sim at a fixed 60 Hz through an accumulator, building a
 * SimEnvironment from Unity sphere and capsule casts for every tick. Finally it writes the Sim
 * velocity back to the rigidbody, scaled into Unity units and adjusted for slopes, step-ups and
 * parry-jump flight. BuildEnv sets stepUp and ApplyVelocity consumes it in the same FixedStep, so
 * that flag only ever lives across one step.
 */
using System.Collections.Generic;
using BeltaLin.Core;
using UnityEngine;

namespace BeltaLin
{
    internal sealed class FisterPlayer
    {

        internal const float DT = 1f / 60f;
        internal const float StepFister = 1.1f;

        // Unity units per simulation unit.
        private const float SimToUnity = Units.S;

        internal float yaw;
        internal float pitch;
        internal Vector2 move;
        internal double clock;
        private float accumulator;
        private Vec3 blockedNormal;
        private ContactProbe probe;
        internal FisterCombat combat;
        internal Vector3 appliedVelocity;
        internal int simTicks;
        private bool stepUp;
        internal bool parryJumpFlight;
        private bool leftGround;
        internal readonly Sim sim = new Sim();
        internal readonly Buttons buttons = new Buttons();
        internal SimEnvironment lastEnv = new SimEnvironment();
        private readonly List<Vector3> contactNormals = new List<Vector3>();
        private readonly List<Vector3> contactPoints = new List<Vector3>();

        internal FisterPlayer()
        {
            combat = new FisterCombat(this);
        }

        internal static int GroundMask { get { return LayerMaskDefaults.Get(LMD.Environment) | (1 << 0); } }

        internal void Reset()
        {
            sim.Reset();
            accumulator = 0f;
            blockedNormal = null;
            combat.Reset();
        }

        internal static Vector3 Feet(NewMovement nm)
        {
            return nm.rb.position - nm.transform.up * Units.FeetBelowTransform;
        }

        internal void FixedStep(NewMovement nm)
        {
            Rigidbody rb = nm.rb;
            rb.WakeUp();
            if (nm.remainingTeleportFrames > 0) nm.remainingTeleportFrames--;
            // The body is put on layer 2 only outside hurt invincibility and while the level is
            // not over.
            if (nm.hurtInvincibility <= 0f && !nm.levelOver) nm.gameObject.layer = 2;
            PhysicsExtensions.SetGravityMode(rb, false);
            // The probe is looked up again when the body object changes, and added if the body has
            // none.
            if (probe == null || probe.gameObject != nm.gameObject)
                probe = nm.GetComponent<ContactProbe>() ?? nm.gameObject.AddComponent<ContactProbe>();
            probe.Consume(contactNormals, contactPoints);
            UpdateBlocked();

            // A single step feeds at most 0.1 s. With fixedDeltaTime 0.02 the accumulator runs
            // 0.02, 0.0233, 0.0267, 0.03, 0.0333, giving one tick on each of four steps and two on
            // the fifth: 6 ticks per 0.1 s.
            accumulator += Mathf.Min(Time.fixedDeltaTime, 0.1f);
            int steps = 0;
            // The 1e-6 tolerance stops float drift from postponing a tick that is exactly due. At
            // most 4 ticks run per step.
            for (; accumulator >= DT - 1e-6f && steps < 4; steps++)
            {
                SimTick(nm);
                accumulator -= DT;
            }
            // After hitting the 4-tick cap the remaining backlog is dropped instead of being
            // carried into later steps.
            if (steps == 4) accumulator = 0f;
            ApplyVelocity(nm);
        }

        private void SimTick(NewMovement nm)
        {
            clock += DT;
            bool canAct = !nm.dead && !GameStateManager.Instance.PlayerInputLocked && nm.activated;
            Core.Input input = buttons.ToInput(yaw, pitch, move.x, move.y, canAct);
            SimEnvironment env = BuildEnv(nm);
            lastEnv = env;
            sim.whiffKnockdowns = FisterConfig.WhiffKnockdowns.Value;
            // The config buffer has floors: a value of 0.1 gives 0.16 on surfaces and 0.25 midair,
            // while 0.3 gives 0.3 for both.
            sim.surfaceParryWindow = Mathf.Max(0.16f, FisterConfig.SurfaceParryBuffer.Value);
            sim.midairParryWindow = Mathf.Max(0.25f, FisterConfig.SurfaceParryBuffer.Value);
            sim.parryLateWindow = FisterConfig.SurfaceParryLate.Value;
            sim.Tick(input, env);
            simTicks++;
            combat.HandleEvents(nm);
            combat.TickCombat(nm);
        }

        // A wall the body is pressed against, taken from the physics contacts of the last step.
        private void UpdateBlocked()
        {
            blockedNormal = null;
            Vector3 velocity = Units.DirToUnity(sim.Velocity());
            // The first contact that is steep (|y| under 0.7) and that the Sim velocity points
            // into (dot below -0.5) becomes the blocking wall.
            for (int i = 0; i < contactNormals.Count; i++)
            {
                Vector3 normal = contactNormals[i];
                if (Mathf.Abs(normal.y) < 0.7f && Vector3.Dot(velocity, normal) < -0.5f)
                {
                    blockedNormal = Units.DirToSim(normal);
                    return;
                }
            }
        }

        private SimEnvironment BuildEnv(NewMovement nm)
        {
            SimEnvironment env = new SimEnvironment();
            Vector3 feet = Feet(nm);
            Vector3 up = Vector3.up;
            env.position = Units.BodyCentreFromFeet(feet);
            env.dead = nm.dead;
            env.gravity = -9.82f;
            CapsuleCollider col = nm.playerCollider;
            float radius = col.radius;
            int mask = GroundMask;
            float groundProbe = 6f * SimToUnity;

            RaycastHit ground;
            // The sphere starts radius+0.05 above the feet and has radius 0.9r, so its bottom sits
            // 0.05+0.1r above the feet. Subtracting both terms at 426 turns the hit distance into
            // the gap measured from the feet.
            if (Physics.SphereCast(feet + up * (radius + 0.05f), radius * 0.9f, Vector3.down, out ground, groundProbe, mask, QueryTriggerInteraction.Ignore))
            {
                float gap = ground.distance - 0.05f - 0.1f * radius;
                env.groundClearance = Mathf.Max(0f, gap) / SimToUnity;
                env.groundNormal = Units.DirToSim(ground.normal);
                // Support needs a gap under 0.12 and a surface with normal.y of at least 0.5, so
                // anything steeper than 60 degrees never supports the body.
                if (gap < 0.12f && ground.normal.y >= 0.5f)
                {
                    env.groundSupport = true;
                    env.groundClearance = 0f;
                }
            }
            else
            {
                // When nothing is found, clearance is reported as the full probe range in sim
                // units.
                env.groundClearance = groundProbe / SimToUnity;
            }

            Vec3 velocity = sim.Velocity();
            float speed = velocity.Length();
            bool castMissed = true;
            if (speed > 0.5f)
            {
                Vector3 dir = Units.DirToUnity(velocity);
                Vector3 dirNormal = dir.normalized;
                // The cast looks ahead two ticks of travel plus 0.05. For example, speed 10 with
                // TravelScale 1 gives 10*S/30 + 0.05.
                float distance = speed * SimToUnity * DT * 2f * TravelScale() + 0.05f;
                Vector3 centre = nm.rb.position + nm.transform.rotation * col.center;
                float half = Mathf.Max(0f, col.height * 0.5f - radius);
                Vector3 top = centre + up * half;
                Vector3 bottom = centre - up * half;
                RaycastHit wall;
                if (Physics.CapsuleCast(top, bottom, radius * 0.95f, dirNormal, out wall, distance, mask, QueryTriggerInteraction.Ignore))
                {
                    castMissed = false;
                    bool steep = Mathf.Abs(wall.normal.y) < 0.7f;
                    bool grounded = env.groundSupport || sim.IsGrounded();
                    // A non-steep, upward-facing surface is passed over when grounded, as long as
                    // the move rises no more than half its horizontal length.
                    bool passable = !steep && wall.normal.y > 0f && grounded && dir.y <= 0.5f * new Vector2(dir.x, dir.z).magnitude + 0.01f;
                    if (!passable && steep && grounded)
                    {
                        // A steep wall hit while grounded and moving mostly horizontally is tested
                        // as a step. The capsule lifted by StepFister must be free of overlaps and
                        // must be able to sweep horizontally the same distance.
                        if (Mathf.Abs(dir.y) < 0.5f * new Vector2(dir.x, dir.z).magnitude + 0.01f)
                        {
                            Vector3 lift = up * (StepFister * SimToUnity);
                            if (!Physics.CheckCapsule(top + lift, bottom + lift, radius * 0.95f, mask, QueryTriggerInteraction.Ignore)
                                && !Physics.CapsuleCast(top + lift, bottom + lift, radius * 0.95f, new Vector3(dirNormal.x, 0f, dirNormal.z).normalized, distance, mask, QueryTriggerInteraction.Ignore))
                            {
                                passable = true;
                                stepUp = true;
                            }
                        }
                    }
                    // Only hits that are neither walkable nor steppable reach the Sim as a
                    // contact.
                    if (!passable)
                    {
                        env.contact = true;
                        env.contactNormal = Units.DirToSim(wall.normal);
                        env.contactPoint = Units.PosToSim(wall.point);
                    }
                }
            }

            // When the cast misses but a physics contact still opposes the velocity, that wall is
            // used. The contact point is the body centre pulled back by one radius along the
            // normal's x and y.
            if (castMissed && blockedNormal != null && speed > 0.5f && velocity.Dot(blockedNormal) < 0f)
            {
                env.contact = true;
                env.contactNormal = blockedNormal.Copy();
                env.contactPoint = env.position.Sub(new Vec3(blockedNormal.x, blockedNormal.y, 0f).Mul(radius / SimToUnity));
            }
            return env;
        }

        internal float HorizontalScale()
        {
            if (!parryJumpFlight) return 1f;
            if (!sim.IsGrounded()) leftGround = true;
            // leftGround makes sure the ground at takeoff does not end the flight at once. Landing
            // after being airborne, or entering any of the listed states, ends it.
            if ((leftGround && sim.IsGrounded()) || sim.IsLimp() || sim.IsAirKickDashing() || sim.IsRocketPunchDiving()
                || sim.IsRocketPunchAscending() || sim.IsOverchargeDashing() || sim.IsGrabbing())
            {
                parryJumpFlight = false;
                leftGround = false;
                return 1f;
            }
            return Tuning.ParryJumpHorizontal.Value;
        }

        internal void StartParryJumpFlight()
        {
            parryJumpFlight = true;
            leftGround = false;
        }

        internal float TravelScale()
        {
            return Tuning.TravelScale(sim);
        }

        private void ApplyVelocity(NewMovement nm)
        {
            Rigidbody rb = nm.rb;
            // During hit freeze the body is held still. Otherwise the Sim velocity is converted to
            // Unity units and scaled by TravelScale.
            Vector3 velocity = Units.DirToUnity(sim.HitFreezeTimer() > 0f ? new Vec3() : sim.Velocity()) * (SimToUnity * TravelScale());
            float horizontal = HorizontalScale();
            velocity.x *= horizontal;
            velocity.z *= horizontal;
            // When grounded and not rising, velocity is projected onto slopes no steeper than
            // normal.y 0.5 and given an extra -2 downward to keep the body pressed to the ground.
            if (sim.IsGrounded() && lastEnv.groundSupport && velocity.y <= 0.01f)
            {
                Vector3 normal = Units.DirToUnity(lastEnv.groundNormal);
                if (normal.y > 0.5f) velocity = Vector3.ProjectOnPlane(velocity, normal);
                velocity.y -= 2f;
            }
            if (stepUp)
            {
                stepUp = false;
                Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
                if (flat.sqrMagnitude > 0.01f)
                {
                    float stepHeight = StepFister * SimToUnity;
                    CapsuleCollider col = nm.playerCollider;
                    Vector3 centre = rb.position + nm.transform.rotation * col.center;
                    float half = Mathf.Max(0f, col.height * 0.5f - col.radius);
                    RaycastHit hit;
                    // The downward ray starts a step height above the capsule top and radius+0.2
                    // ahead of it along the flat velocity, and it is long enough to reach below
                    // the feet.
                    if (Physics.Raycast(centre + Vector3.up * (half + stepHeight) + flat.normalized * (col.radius + 0.2f), Vector3.down, out hit,
                        half * 2f + stepHeight + col.radius, GroundMask, QueryTriggerInteraction.Ignore))
                    {
                        float rise = hit.point.y - Feet(nm).y;
                        // The body is lifted only for rises between 0.02 and the step height, with
                        // 0.02 added on top. A rise of 0.3 lifts it by 0.32.
                        if (rise > 0.02f && rise <= stepHeight) rb.position += Vector3.up * (rise + 0.02f);
                    }
                }
            }
            // Holds the final velocity after all adjustments, the same value given to the
            // rigidbody.
            appliedVelocity = velocity;
            rb.velocity = velocity;
        }
    }
}
