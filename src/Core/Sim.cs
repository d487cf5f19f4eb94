using System;
using System.Collections.Generic;

namespace BeltaLin.Core
{
    /// <summary>
    /// John's moveset, ticked at 60 Hz. It owns his velocity (sim units/s, z up) and raises Events
    /// for the world to resolve; the world answers through the On*/Mark*/Resolve* calls. One state
    /// at a time (State), plus the charge, parry and cooldown timers that run beside it.
    /// This file: moving, charge and punches, parry, hurt and ragdoll. SimMoves.cs: the dashes,
    /// rocket punch, dive, air kick, railing and grab.
    /// </summary>
    public sealed partial class Sim
    {
        private enum State { Move, CriticalDash, RocketWindup, RocketAscent, Dive, AirKick, Railing, Grab, Hold, Piledriver, Limp }

        private const float DT = 1f / 60f;

        // Moving. Run 13 is where the speed feel starts (Fx); the charged sprint doubles it.
        private const float RunSpeed = 13f;
        private const float SprintSpeed = 26f;
        private const float SprintHold = 0.4f;              // the sprint outlasts the release a little
        private const float RailingChargeWalkSpeed = 5f;
        private const float GroundAccel = 120f;
        private const float AirAccel = 30f;                 // bleeds a launch back to walking speed
        private const float SlideMargin = 3f;
        private const float SlideFriction = 40f;
        // env.gravity is the raw -9.82; John falls 2.5x that so hops and parry jumps stay snappy
        // (the 22 u/s parry jump rises about 10 units, 12 Unity units).
        private const float GravityScale = 2.5f;
        private const float MaxFallSpeed = 80f;
        private const float GroundedMaxRise = 0.5f;
        private const float BodyCentreHeight = 0.8f;        // Units.BodyCentre: centre above the feet
        private const float WallNormalMaxZ = 0.7f;          // as FisterPlayer and FisterController judge walls

        // Charge and punches.
        private const float ChargeFullTime = 1f;            // the railing progress starts where the charge is full
        private const float CriticalTime = 7f;
        private const float OverchargeWarnTime = 8.5f;
        private const float OverchargeTime = 10f;
        private const float JabMinStrength = 0.1f;
        private const float ShoulderHeight = 0.5f;
        private const float PunchReach = 5f;                // ResolvePunch's range
        private const float UppercutPitch = 0.5235988f;     // 30 degrees: above it a punch is an uppercut, below it a kick
        private const float FloorPunchAimZ = -0.5f;
        private const float GroundHopMin = 10f;
        private const float GroundHopMax = 18f;
        private const float WallRecoilSpeed = 12f;
        private const float WallRecoilFreeze = 0.05f;
        private const float CriticalDashSpeed = 60f;        // 0.3 s covers the 18-unit critical lane
        private const float CriticalDashTime = 0.3f;

        // Parry.
        private const float ParryWindow = 0.25f;
        private const float ParryEndlagTime = 0.25f;
        private const float ParryJumpCooldown = 3f;         // CooldownRing: "parry jumps 0 to 3"
        private const float ParryJumpSpeed = 22f;
        private const float ParryInvulnTime = 0.4f;
        private const float SurfaceTouchMinSpeed = 6f;
        private const float SurfaceReboundMin = 18f;
        private const float WallReboundLift = 8f;
        private const float WallParrySpeed = 30f;
        private const float WallParryLift = 12f;

        // Hurt and ragdoll.
        private const float RagdollHitSeverity = 0.5f;
        private const float RagdollHitMin = 0.6f;
        private const float RagdollHitMax = 1.5f;
        private const float HitLaunchScale = 3f;
        private const float HitLift = 8f;
        private const float RagdollImpactMinSpeed = 16f;
        private const float RagdollImpactDamage = 1.5f;     // fighter HP per u/s over the minimum
        private const float Restitution = 0.3f;
        private const float LimpFriction = 30f;
        private const float RecoverMaxSpeed = 4f;
        private const float RecoverInvuln = 0.5f;
        private const float DeadLimp = 1e9f;
        private const float WhiffDamage = 10f;
        private const float WhiffKnockdownTime = 1.5f;

        // Written by FisterPlayer every tick from the settings; these are Fister's own values.
        public bool whiffKnockdowns;
        public float surfaceParryWindow = 0.16f;
        public float midairParryWindow = 0.25f;
        public float parryLateWindow;

        private readonly List<Event> events = new List<Event>();
        private SimEnvironment env = new SimEnvironment();
        private Input prev = new Input();
        private State state;
        private Vec3 vel = new Vec3();
        private Vec3 lastLaunch;
        private bool grounded, floorPrev, wallPrev, sliding, wasDead;
        private float stateTimer, hitFreeze, invulnTimer, sprintTimer;
        private int tapSeq;
        private bool tapSeqKnown;

        private bool charging, railingCharge, chargeReadySent, warned, instantCharge;
        private float chargeTime;
        private Vec3 lastPunchDir = new Vec3(0f, 1f, 0f);
        private Vec3 critDir = new Vec3(0f, 1f, 0f);

        private float parryTimer, parryEndlag, parryCooldown, sinceParryPress, sinceTouch;
        private bool parryBuffered, touchPending, touchLimp;
        private Vec3 touchNormal = new Vec3();
        private float touchSpeed;

        private float limpTimer;
        private bool hard;

        public Sim() { Reset(); }

        public void Reset()
        {
            events.Clear();
            env = new SimEnvironment();
            prev = new Input();
            state = State.Move;
            vel = new Vec3();
            lastLaunch = null;
            grounded = floorPrev = wallPrev = sliding = wasDead = false;
            stateTimer = hitFreeze = invulnTimer = sprintTimer = 0f;
            // The Buttons outlive a Reset, so the first tick adopts their tap count instead of jabbing.
            tapSeqKnown = false;
            EndCharge();
            instantCharge = false;
            parryTimer = parryEndlag = parryCooldown = 0f;
            sinceParryPress = sinceTouch = 99f;
            parryBuffered = touchPending = false;
            limpTimer = 0f;
            hard = false;
            ResetMoves();
        }

        public List<Event> Events() { return events; }
        public Vec3 Velocity() { return vel.Copy(); }
        public void SetVelocity(Vec3 v) { vel = v.Copy(); }
        public bool IsGrounded() { return grounded; }
        public float HitFreezeTimer() { return hitFreeze; }
        public float SprintChargeTimer() { return sprintTimer; }
        public float Charge() { return charging ? FMath.Clamp01(chargeTime / ChargeFullTime) : 0f; }
        public float ChargeTime() { return charging ? chargeTime : 0f; }
        public bool InstantChargeReady() { return instantCharge; }
        public void GrantInstantPunchCharge() { instantCharge = true; }
        public float ParryCooldown() { return parryCooldown; }
        public bool IsParrying() { return parryTimer > 0f; }
        public bool IsLimp() { return state == State.Limp; }
        public bool IsHardKnockdown() { return state == State.Limp && hard; }
        public bool IsCriticalDashing() { return state == State.CriticalDash; }

        public bool IsInvulnerable()
        {
            // The attacking moves carry John through hits; so do the moments after a parry or getting up.
            return invulnTimer > 0f || state == State.CriticalDash || state == State.RocketAscent || state == State.Dive
                || state == State.AirKick || state == State.Railing || state == State.Piledriver;
        }

        // A release now would be an air kick: the aim line and lock run only while this holds.
        public bool IsAirborneForFullChargePunch()
        {
            return state == State.Move && !grounded && charging && !railingCharge && chargeTime < CriticalTime;
        }

        /// <summary>
        /// Scales the launch given this tick (a hop, a parry rebound, a bounce), leaving the rest of
        /// the velocity alone; a railing reverse also scales the dash it continues.
        /// </summary>
        public void ScaleLaunch(float k)
        {
            if (lastLaunch == null) return;
            vel = vel.Sub(lastLaunch).Add(lastLaunch.Mul(k));
            if (state == State.Railing) dashSpeed *= k;
            lastLaunch = lastLaunch.Mul(k);
        }

        public void Tick(Input input, SimEnvironment env)
        {
            this.env = env;
            lastLaunch = null;
            parryCooldown = Math.Max(0f, parryCooldown - DT);
            grabCooldown = Math.Max(0f, grabCooldown - DT);
            invulnTimer = Math.Max(0f, invulnTimer - DT);
            sprintTimer = Math.Max(0f, sprintTimer - DT);
            sinceParryPress += DT;
            sinceTouch += DT;
            if (!tapSeqKnown) { tapSeq = input.tapPunchSeq; tapSeqKnown = true; }
            // Dead, he stays limp (a knockdown already running is stretched and made hard).
            if (env.dead) EnterRagdoll(DeadLimp, true);
            // Back from death (a respawn) he gets up as soon as he is on the ground.
            if (wasDead && !env.dead) limpTimer = 0f;
            wasDead = env.dead;
            // The freeze skips the whole tick, prev included, so a press or release made during it
            // is still seen as an edge afterwards.
            if (hitFreeze > 0f) { hitFreeze -= DT; return; }

            grounded = env.groundSupport && vel.z <= GroundedMaxRise;
            TickParry(input);
            bool fistPressed = input.charging && !prev.charging;
            switch (state)
            {
                case State.Move: TickMove(input); break;
                case State.CriticalDash: TickCriticalDash(); break;
                case State.RocketWindup: TickRocketWindup(); break;
                case State.RocketAscent: TickRocketAscent(); break;
                case State.Dive: TickDive(); break;
                case State.AirKick: TickAirKick(); break;
                case State.Railing: TickRailing(fistPressed); break;
                case State.Grab: TickGrab(); break;
                case State.Hold: TickHold(input, fistPressed); break;
                case State.Piledriver: TickPiledriver(); break;
                case State.Limp: TickLimp(); break;
            }
            floorPrev = FloorHit();
            wallPrev = WallHit();
            tapSeq = input.tapPunchSeq;
            prev = input.Copy();
        }

        private Event Raise(EventType type)
        {
            Event e = new Event { type = type, position = env.position.Copy() };
            events.Add(e);
            return e;
        }

        #region Moving
        private void TickMove(Input input)
        {
            if (input.grabbing && !prev.grabbing && grabCooldown <= 0f)
            {
                // The fist+parry combo drops the charge it interrupts instead of throwing it.
                EndCharge();
                StartGrab(input.yaw);
                return;
            }
            TickCharge(input);
            if (state != State.Move) return;
            float speed = charging && railingCharge ? RailingChargeWalkSpeed
                : grounded && sprintTimer > 0f ? SprintSpeed : RunSpeed;
            Walk(input, speed);
            FlightTouches();
            BlockWalls();
        }

        private void Walk(Input input, float speed)
        {
            Vec3 wish = FMath.YawRight(input.yaw).Mul(input.moveX).Add(FMath.YawForward(input.yaw).Mul(input.moveY));
            if (wish.Length() > 1f) wish = wish.Normalized();
            if (!grounded)
            {
                SetSliding(false);
                Approach(wish.Mul(speed), AirAccel);
                Fall();
                return;
            }
            if (vel.z < 0f) vel.z = 0f;
            float flat = FMath.Hypot(vel.x, vel.y);
            // Well above sprinting speed (landing from a launch) he skids down instead of stopping dead;
            // the end of a sprint is only a quicker walk.
            SetSliding(flat > Math.Max(speed, SprintSpeed) + SlideMargin);
            if (sliding) Friction(SlideFriction);
            else Approach(wish.Mul(speed), GroundAccel);
        }

        private void SetSliding(bool on)
        {
            if (on == sliding) return;
            sliding = on;
            Raise(on ? EventType.SlideStart : EventType.SlideStop);
        }

        private void Approach(Vec3 target, float accel)
        {
            float dx = target.x - vel.x, dy = target.y - vel.y;
            float len = FMath.Hypot(dx, dy);
            float step = accel * DT;
            if (len > step) { dx *= step / len; dy *= step / len; }
            vel.x += dx;
            vel.y += dy;
        }

        private void Friction(float decel)
        {
            float flat = FMath.Hypot(vel.x, vel.y);
            float k = flat > 1e-4f ? Math.Max(0f, flat - decel * DT) / flat : 0f;
            vel.x *= k;
            vel.y *= k;
        }

        private void Fall()
        {
            vel.z = Math.Max(-MaxFallSpeed, vel.z + env.gravity * GravityScale * DT);
        }

        private bool FloorHit()
        {
            return env.groundSupport || (env.contact && env.contactNormal.z >= WallNormalMaxZ);
        }

        private bool WallHit()
        {
            return env.contact && Math.Abs(env.contactNormal.z) < WallNormalMaxZ && vel.Dot(env.contactNormal) < -0.5f;
        }

        // Floors are left to groundSupport (zeroing the fall on an early contact would hover him);
        // walls and ceilings take away the velocity that runs into them.
        private void BlockWalls()
        {
            if (!env.contact || env.contactNormal.z >= WallNormalMaxZ) return;
            float into = vel.Dot(env.contactNormal);
            if (into < 0f) vel = vel.Sub(env.contactNormal.Mul(into));
        }

        private Vec3 FloorSpot()
        {
            if (env.contact && env.contactNormal.z >= WallNormalMaxZ) return env.contactPoint.Copy();
            return new Vec3(env.position.x, env.position.y, env.position.z - BodyCentreHeight - env.groundClearance);
        }
        #endregion

        #region Charge and punches
        private void TickCharge(Input input)
        {
            if (input.tapPunchSeq != tapSeq)
            {
                float strength = Math.Max(JabMinStrength, Charge());
                EndCharge();
                Punch(Event.PUNCH_TAP, strength, FMath.AimDirection(input.yaw, input.pitch), false);
                // A tap and a new press can land in one tick; the new press still charges.
                if (input.charging) StartCharge(input);
                return;
            }
            if (input.charging && !prev.charging) StartCharge(input);
            if (!charging) return;
            if (!input.charging)
            {
                Release(input);
                return;
            }
            chargeTime += DT;
            // An instant charge waits out the tap window, so a quick jab does not spend it.
            if (instantCharge && chargeTime >= Buttons.QUICK_TAP_MAX_HOLD && chargeTime < ChargeFullTime)
            {
                chargeTime = ChargeFullTime;
                instantCharge = false;
            }
            if (!chargeReadySent && chargeTime >= ChargeFullTime)
            {
                chargeReadySent = true;
                Raise(EventType.ChargeReady);
            }
            if (railingCharge) return;
            if (grounded && chargeTime >= ChargeFullTime) sprintTimer = SprintHold;
            // Only the plain charge self-destructs: a railing charge held to 10 s is the kill dash,
            // so it must be able to wait at 10 s for the release.
            if (!warned && chargeTime >= OverchargeWarnTime)
            {
                warned = true;
                Raise(EventType.OverchargeWarning).value = chargeTime;
            }
            if (chargeTime >= OverchargeTime)
            {
                EndCharge();
                Raise(EventType.OverchargeExplode).value = OverchargeTime;
            }
        }

        private void StartCharge(Input input)
        {
            charging = true;
            chargeTime = 0f;
            railingCharge = input.railingChargeIntent;
            chargeReadySent = warned = false;
        }

        private void EndCharge()
        {
            charging = railingCharge = chargeReadySent = warned = false;
            chargeTime = 0f;
        }

        // What a release becomes, first match wins: railing, critical dash (level or down), rocket
        // uppercut (critical after the 7 s charge), a punch into the floor (hop), dive, air kick, and
        // otherwise a plain punch.
        private void Release(Input input)
        {
            float t = chargeTime;
            float charge = Charge();
            bool railing = railingCharge;
            bool airKick = IsAirborneForFullChargePunch() && charge >= 1f && input.pitch <= UppercutPitch && input.pitch > DivePitch;
            EndCharge();
            Vec3 aim = FMath.AimDirection(input.yaw, input.pitch);
            if (railing && t >= ChargeFullTime) { StartRailing(input.yaw, t); return; }
            if (t >= CriticalTime && input.pitch <= UppercutPitch) { StartCriticalDash(input.yaw); return; }
            if (charge >= RocketMinCharge && input.pitch > UppercutPitch) { StartRocket(charge, aim, t >= CriticalTime); return; }
            float floorDistance = FloorDistanceAlong(aim);
            if (aim.z < FloorPunchAimZ && floorDistance <= PunchReach)
            {
                Punch(Event.PUNCH_NORMAL, charge, aim, false);
                GroundHop(charge, new Vec3(env.position.x, env.position.y, env.position.z + ShoulderHeight).Add(aim.Mul(floorDistance)));
                return;
            }
            if (!grounded && charge >= RocketMinCharge && input.pitch <= DivePitch) { StartDive(charge, aim); return; }
            if (airKick) { StartAirKick(aim); return; }
            // The narrow box ahead (flag) belongs to uppercuts: airborne targets there die.
            Punch(Event.PUNCH_NORMAL, charge, aim, input.pitch > UppercutPitch);
        }

        private Event Punch(int kind, float strength, Vec3 direction, bool flag)
        {
            Event e = Raise(EventType.PunchThrown);
            e.kind = kind;
            e.strength = strength;
            e.direction = direction.Copy();
            e.flag = flag;
            e.position = new Vec3(env.position.x, env.position.y, env.position.z + ShoulderHeight);
            lastPunchDir = direction.Copy();
            return e;
        }

        private float FloorDistanceAlong(Vec3 aim)
        {
            if (aim.z >= 0f) return float.MaxValue;
            float drop = ShoulderHeight + BodyCentreHeight + (grounded ? 0f : env.groundClearance);
            return drop / -aim.z;
        }

        private void GroundHop(float charge, Vec3 spot)
        {
            float hop = FMath.Lerp(GroundHopMin, GroundHopMax, charge);
            vel.z = hop;
            lastLaunch = new Vec3(0f, 0f, hop);
            grounded = false;
            Event e = Raise(EventType.GroundPunchHop);
            e.position = spot;
            e.strength = charge;
        }

        public void ApplyWallPunchRecoil(float strength)
        {
            // A punch into the floor has hopped him already.
            if (lastPunchDir.z < FloorPunchAimZ) return;
            Vec3 back = new Vec3(-lastPunchDir.x, -lastPunchDir.y, 0f).Normalized().Mul(WallRecoilSpeed * strength);
            vel.AddLocal(back);
            hitFreeze = Math.Max(hitFreeze, WallRecoilFreeze);
        }

        private void StartCriticalDash(float yaw)
        {
            critDir = FMath.YawForward(yaw);
            state = State.CriticalDash;
            stateTimer = CriticalDashTime;
            vel = critDir.Mul(CriticalDashSpeed);
            Punch(Event.PUNCH_CRITICAL_DASH, 1f, critDir, false).critical = true;
        }

        private void TickCriticalDash()
        {
            stateTimer -= DT;
            vel = critDir.Mul(CriticalDashSpeed);
            bool wall = WallHit();
            if (stateTimer > 0f && !wall) return;
            state = State.Move;
            vel = wall ? new Vec3() : critDir.Mul(RunSpeed);
        }
        #endregion

        #region Parry
        private void TickParry(Input input)
        {
            if (parryTimer > 0f)
            {
                parryTimer -= DT;
                if (parryTimer <= 0f)
                {
                    parryEndlag = ParryEndlagTime;
                    Raise(EventType.ParryEndlag);
                }
            }
            else if (parryEndlag > 0f) parryEndlag -= DT;
            if (!input.parrying || prev.parrying || parryCooldown > 0f || parryEndlag > 0f || parryTimer > 0f) return;

            // Late: the surface was touched a moment ago.
            if (touchPending && sinceTouch <= parryLateWindow && (state == State.Limp) == touchLimp
                && (state == State.Move || state == State.Limp))
            {
                SurfaceParry(touchNormal, touchSpeed, touchLimp);
                return;
            }
            // Early: the press waits for a surface (SurfaceTouch, the railing's wall).
            parryBuffered = true;
            sinceParryPress = 0f;
            if (state != State.Move) return;
            parryTimer = ParryWindow;
            Raise(EventType.ParryStart);
        }

        // In flight (Move, airborne) John can rebound off what he lands on or flies into.
        private void FlightTouches()
        {
            bool wasAirborne = !floorPrev;
            if (FloorHit() && wasAirborne && vel.z < -SurfaceTouchMinSpeed)
            {
                SurfaceTouch(new Vec3(0f, 0f, 1f), -vel.z, false);
                if (state != State.Move || vel.z > 0f) return;
            }
            if (WallHit() && !wallPrev && !grounded)
            {
                float into = -vel.Dot(env.contactNormal);
                if (into >= SurfaceTouchMinSpeed) SurfaceTouch(env.contactNormal, into, false);
            }
        }

        // True when a buffered press turned the touch into a rebound; otherwise the touch is kept
        // for a late press.
        private bool SurfaceTouch(Vec3 normal, float into, bool limp)
        {
            if (parryBuffered && sinceParryPress <= (limp ? midairParryWindow : surfaceParryWindow))
            {
                SurfaceParry(normal, into, limp);
                return true;
            }
            touchPending = true;
            touchNormal = normal.Copy();
            touchSpeed = into;
            touchLimp = limp;
            sinceTouch = 0f;
            return false;
        }

        private void SurfaceParry(Vec3 normal, float into, bool limp)
        {
            Vec3 launch;
            if (limp)
            {
                // Ragdolled, any surface counts as the wall parry: it gets him up and away.
                state = State.Move;
                hard = false;
                launch = normal.Mul(WallParrySpeed).Add(new Vec3(0f, 0f, WallParryLift));
                vel = launch.Copy();
                Succeed(ParryKind.Wall, launch);
                return;
            }
            float along = vel.Dot(normal);
            Vec3 tangent = along < 0f ? vel.Sub(normal.Mul(along)) : vel.Copy();
            launch = normal.Mul(Math.Max(SurfaceReboundMin, into));
            if (normal.z < WallNormalMaxZ) launch.z += WallReboundLift;
            vel = tangent.Add(launch);
            grounded = false;
            Succeed(ParryKind.Ground, launch);
        }

        public void MarkParrySuccessful(int kind)
        {
            if (kind != ParryKind.Aerial)
            {
                Succeed(kind, null);
                return;
            }
            // The parry jump; its cooldown keeps him from climbing on parries alone.
            vel.z = ParryJumpSpeed;
            grounded = false;
            parryCooldown = ParryJumpCooldown;
            Succeed(kind, new Vec3(0f, 0f, ParryJumpSpeed));
            Raise(EventType.Flip);
        }

        private void Succeed(int kind, Vec3 launch)
        {
            parryTimer = parryEndlag = 0f;
            parryBuffered = touchPending = false;
            invulnTimer = Math.Max(invulnTimer, ParryInvulnTime);
            instantCharge = true;
            lastLaunch = launch;
            Event e = Raise(EventType.ParrySuccess);
            e.kind = kind;
            if (launch != null) e.direction = launch.Normalized();
        }
        #endregion

        #region Hurt and ragdoll
        public void OnHitByAttack(float severity, Vec3 knock)
        {
            if (state == State.Limp)
            {
                vel.AddLocal(knock);
                return;
            }
            if (severity >= RagdollHitSeverity)
            {
                EnterRagdoll(FMath.Lerp(RagdollHitMin, RagdollHitMax, severity), severity >= 1f);
                vel = new Vec3(knock.x * HitLaunchScale, knock.y * HitLaunchScale, knock.z * HitLift);
                return;
            }
            // A light hit only shoves him, but it still breaks a grab.
            if (state == State.Grab || state == State.Hold) EndMove();
            vel.AddLocal(knock);
        }

        public void EnterRagdoll(float seconds, bool hard)
        {
            if (state == State.Limp)
            {
                limpTimer = Math.Max(limpTimer, seconds);
                this.hard |= hard;
                return;
            }
            EndMove();
            EndCharge();
            SetSliding(false);
            parryTimer = 0f;
            state = State.Limp;
            limpTimer = seconds;
            this.hard = hard;
            Raise(EventType.Ragdoll);
        }

        private void TickLimp()
        {
            // A dead John is held limp by EnterRagdoll(DeadLimp) every tick, so the timer never runs out.
            limpTimer -= DT;
            // The bounce waits for the floor itself, not the cast's early contact, so it starts on the floor;
            // it turns the fall upward, so a landing bounces once.
            if (env.groundSupport && vel.z < -SurfaceTouchMinSpeed) LimpTouch(new Vec3(0f, 0f, 1f), -vel.z);
            if (state == State.Limp && WallHit() && !wallPrev) LimpTouch(env.contactNormal, -vel.Dot(env.contactNormal));
            if (state != State.Limp) return;
            if (grounded)
            {
                if (vel.z < 0f) vel.z = 0f;
                Friction(LimpFriction);
            }
            else Fall();
            BlockWalls();
            if (limpTimer > 0f) return;
            if (grounded && FMath.Hypot(vel.x, vel.y) < RecoverMaxSpeed)
            {
                state = State.Move;
                hard = false;
                invulnTimer = Math.Max(invulnTimer, RecoverInvuln);
                Raise(EventType.Recover);
            }
            else if (!grounded && !hard)
            {
                // A light knockdown rights himself in the air; a hard one waits for the ground.
                state = State.Move;
                Raise(EventType.AirTech);
            }
        }

        private void LimpTouch(Vec3 normal, float into)
        {
            if (!env.dead && SurfaceTouch(normal, into, true)) return;
            if (into >= RagdollImpactMinSpeed)
            {
                Event e = Raise(EventType.RagdollImpact);
                e.value = (into - RagdollImpactMinSpeed) * RagdollImpactDamage;
                e.position = normal.z >= WallNormalMaxZ ? FloorSpot() : env.contactPoint.Copy();
                e.direction = normal.Copy();
            }
            vel = vel.Sub(normal.Mul(vel.Dot(normal) * (1f + Restitution)));
        }

        // A whiff punishment (whiffKnockdowns): a little self-inflicted damage and a hard knockdown.
        private void Knockdown()
        {
            Raise(EventType.SelfDamage).value = WhiffDamage;
            EnterRagdoll(WhiffKnockdownTime, true);
        }
        #endregion
    }
}
