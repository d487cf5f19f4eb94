using System;

namespace BeltaLin.Core
{
    // The moves that take John over: rocket punch and dive, air kick, railing, grab and piledriver.
    public sealed partial class Sim
    {
        // Rocket punch: ascent speed 25 to 45 with the charge (TickAscent's example: 0.5 gives 35).
        private const float RocketMinCharge = 0.5f;         // below it a punch is light (< 0.6 staggers)
        private const float RocketWindupTime = 0.1f;        // the uppercut lands before phase two
        private const float RocketMinSpeed = 25f;
        private const float RocketMaxSpeed = 45f;
        private const float RocketAscentTime = 0.5f;
        private const float RocketCarry = 0.4f;

        // Dive: straight down, where the air kick's aim line stops (Fx: pitch > -1.45).
        private const float DivePitch = -1.45f;
        private const float DiveMinSpeed = 60f;
        private const float DiveMaxSpeed = 90f;
        private const float ImpactFreeze = 0.08f;

        // Air kick: the aim line is 226.6 Unity units at multiplier 1, 192 sim units, as is the lock range.
        private const float AirKickDistance = 192f;
        private const float AirKickSpeed = 160f;
        private const float AirKickLockTime = 0.2f;
        private const float AirKickFastScale = 1.5f;
        private const float AirKickSlowScale = 0.5f;
        private const float AirKickRecoil = 6f;
        private const float AirKickHitPop = 12f;

        // Railing: 88 to 198 u/s over charge times 1 to 10 s, 240 units along the flat view (Fx's rail line).
        private const float RailingMinSpeed = 88f;
        private const float RailingMaxSpeed = 198f;
        private const float RailingDistance = 240f;
        private const float MegaBoostScale = 2f;
        private const float RailingReverseScale = 2f;       // the world then applies RailingReverse (0.5 keeps the approach speed)
        private const float RailingBounceLift = 0.2f;
        private const float RailingBounceLimp = 1f;
        private const float RailingHitFreeze = 0.04f;

        // Grab: the cooldown arc starts at 2 (CooldownRing); 27 is Fister's throw speed (Tuning.Throw).
        private const float GrabCooldownTime = 2f;
        private const float GrabReachTime = 0.35f;
        private const float GrabLungeSpeed = 15f;          // under the skid threshold, so a miss walks on
        private const float HoldWalkSpeed = 8f;
        private const float ThrowSpeed = 27f;
        private const float ThrowLift = 0.25f;
        private const float PiledriverJump = 16f;
        private const float PiledriverSlamSpeed = 50f;
        private const float PiledriverFullDrop = 8f;

        private float rocketCharge, rocketSpeed, ascentTimer;
        private Vec3 rocketDir = new Vec3(0f, 0f, 1f);
        private float diveCharge;
        private Vec3 kickDir = new Vec3(0f, 1f, 0f);
        private Vec3 homingPoint = new Vec3();
        private float kickTravelled, kickScale = 1f, lockProgress;
        private bool kickHoming, homingLive;
        private Vec3 dashDir = new Vec3(0f, 1f, 0f);
        private float dashSpeed, dashLaunchChargeTime, dashTravelled;
        private bool mega;
        private float grabCooldown, pileStartZ;
        private bool grabAirborne, pileRising;

        private void ResetMoves()
        {
            rocketCharge = rocketSpeed = ascentTimer = diveCharge = 0f;
            kickTravelled = lockProgress = 0f;
            kickScale = 1f;
            kickHoming = homingLive = false;
            dashSpeed = dashLaunchChargeTime = dashTravelled = 0f;
            mega = false;
            grabCooldown = 0f;
            grabAirborne = pileRising = false;
        }

        public static float RailingTuningProgress(float chargeTime) { return FMath.Clamp01((chargeTime - 1f) / 9f); }

        public bool IsRocketPunchAscending() { return state == State.RocketAscent; }
        public float RocketAscentTimer() { return ascentTimer; }
        public float RocketAscentCharge() { return rocketCharge; }
        public bool IsRocketPunchDiving() { return state == State.Dive; }
        public bool IsAirKickDashing() { return state == State.AirKick; }
        public Vec3 AirKickDirection() { return kickDir.Copy(); }
        public float AirKickImpactScale() { return kickScale; }
        public float AirKickLockProgress() { return lockProgress; }
        public bool IsOverchargeDashCharging() { return state == State.Move && charging && railingCharge; }
        public bool IsOverchargeDashing() { return state == State.Railing; }
        public bool IsOverchargeDashMegaBoosted() { return state == State.Railing && mega; }
        public Vec3 OverchargeDashDirection() { return dashDir.Copy(); }
        public float OverchargeDashSpeed() { return dashSpeed; }
        public float OverchargeDashLaunchChargeTime() { return dashLaunchChargeTime; }
        public bool IsGrabbing() { return state == State.Grab; }
        public bool GrabStartedAirborne() { return grabAirborne; }
        public bool IsHoldingGrabbed() { return state == State.Hold; }
        public bool IsPiledriving() { return state == State.Piledriver; }
        public float GrabCooldown() { return grabCooldown; }

        // Ends whatever move is running, with the stop event its watchers expect (a hit, a ragdoll).
        private void EndMove()
        {
            switch (state)
            {
                case State.Railing: Raise(EventType.RailingStop); break;
                case State.AirKick: Raise(EventType.AirKickStop); break;
                case State.Grab:
                case State.Hold:
                case State.Piledriver:
                    grabCooldown = GrabCooldownTime;
                    Raise(EventType.GrabCancel);
                    break;
            }
            state = State.Move;
        }

        #region Rocket punch and dive
        private void StartRocket(float charge, Vec3 aim, bool critical)
        {
            rocketCharge = charge;
            rocketDir = aim.Copy();
            ascentTimer = 0f;
            state = State.RocketWindup;
            stateTimer = RocketWindupTime;
            vel = new Vec3(vel.x * 0.5f, vel.y * 0.5f, Math.Max(0f, vel.z));
            Punch(Event.PUNCH_ROCKET, charge, aim, true).critical = critical;
        }

        private void TickRocketWindup()
        {
            vel.z = Math.Max(0f, vel.z);
            BlockWalls();
            stateTimer -= DT;
            if (stateTimer > 0f) return;
            state = State.RocketAscent;
            rocketSpeed = FMath.Lerp(RocketMinSpeed, RocketMaxSpeed, rocketCharge);
            vel = rocketDir.Mul(rocketSpeed);
            grounded = false;
            Event e = Raise(EventType.RocketPunchLaunch);
            e.direction = rocketDir.Copy();
            e.value = rocketCharge;
        }

        private void TickRocketAscent()
        {
            ascentTimer += DT;
            vel = rocketDir.Mul(rocketSpeed);
            bool ceiling = env.contact && env.contactNormal.z <= -WallNormalMaxZ;
            BlockWalls();
            if (ascentTimer < RocketAscentTime && !ceiling) return;
            state = State.Move;
            vel = vel.Mul(RocketCarry);
        }

        private void StartDive(float charge, Vec3 aim)
        {
            diveCharge = charge;
            state = State.Dive;
            vel = aim.Mul(FMath.Lerp(DiveMinSpeed, DiveMaxSpeed, charge));
            Event e = Raise(EventType.DiveStart);
            e.direction = aim.Copy();
            e.value = charge;
        }

        private void TickDive()
        {
            if (WallHit())
            {
                Event e = Raise(EventType.DiveObstacle);
                e.position = env.contactPoint.Copy();
                e.direction = env.contactNormal.Copy();
                e.value = diveCharge;
                state = State.Move;
                vel = env.contactNormal.Mul(4f);
                return;
            }
            // Landed only on the floor itself: the cast's early contact would stop him above it.
            if (!env.groundSupport) return;
            Event hit = Raise(EventType.DiveImpact);
            hit.position = FloorSpot();
            hit.value = diveCharge;
            state = State.Move;
            vel = new Vec3();
            hitFreeze = ImpactFreeze;
        }

        // "A dive that hits nobody knocks John down" when whiffKnockdowns is on.
        public void ResolveDiveImpact(bool hitAnyone)
        {
            if (!hitAnyone && whiffKnockdowns) Knockdown();
        }
        #endregion

        #region Air kick
        private void StartAirKick(Vec3 aim)
        {
            kickDir = aim.Copy();
            kickTravelled = 0f;
            kickScale = AirKickFastScale;
            // Homing needs the lock made before the release.
            kickHoming = lockProgress >= 1f;
            homingLive = false;
            lockProgress = 0f;
            state = State.AirKick;
            vel = kickDir.Mul(AirKickSpeed);
            Event e = Raise(EventType.AirKickStart);
            e.direction = kickDir.Copy();
            e.flag = kickHoming;
        }

        private void TickAirKick()
        {
            if (kickHoming && homingLive)
            {
                Vec3 to = homingPoint.Sub(env.position).Normalized();
                if (to.Length() > 0.5f) kickDir = to;
            }
            // The world renews the target every tick; a stale one does not steer.
            homingLive = false;
            vel = kickDir.Mul(AirKickSpeed);
            // Anything it flies into ends it as a whiff: walls, ceilings, the floor.
            if ((env.contact && vel.Dot(env.contactNormal) < -0.5f) || (env.groundSupport && kickDir.z < -0.05f))
            {
                Event e = Raise(EventType.AirKickWhiff);
                e.position = env.contact ? env.contactPoint.Copy() : FloorSpot();
                e.direction = kickDir.Copy();
                e.value = kickScale;
                state = State.Move;
                vel = new Vec3(-kickDir.x * AirKickRecoil, -kickDir.y * AirKickRecoil, AirKickRecoil);
                if (whiffKnockdowns) Knockdown();
                return;
            }
            kickTravelled += AirKickSpeed * DT;
            // A kick that closes early hits hardest: 1.5 on the first frames down to 0.5 at full range.
            kickScale = FMath.Lerp(AirKickFastScale, AirKickSlowScale, FMath.Clamp01(kickTravelled / AirKickDistance));
            if (kickTravelled < AirKickDistance) return;
            state = State.Move;
            vel = kickDir.Mul(RunSpeed);
            Raise(EventType.AirKickStop);
        }

        // Called every tick while aiming with the same enemy under the aim (false clears the lock).
        public void SetAirKickLockCandidate(bool candidate)
        {
            lockProgress = candidate ? Math.Min(1f, lockProgress + DT / AirKickLockTime) : 0f;
        }

        public void SetAirKickHomingTarget(bool live, Vec3 point)
        {
            homingLive = live;
            homingPoint = point.Copy();
        }

        public void OnAirKickHit()
        {
            if (state != State.AirKick) return;
            state = State.Move;
            // He pops up off the target so the next kick of a chain is still in the air.
            vel = new Vec3(-kickDir.x * AirKickRecoil, -kickDir.y * AirKickRecoil, AirKickHitPop);
            hitFreeze = ImpactFreeze;
            instantCharge = true;
            Raise(EventType.AirKickStop);
        }

        // The caller sets the velocity it wants afterwards (the projectile redirect bounce).
        public void StopAirKickDash()
        {
            if (state != State.AirKick) return;
            state = State.Move;
            vel = new Vec3();
            Raise(EventType.AirKickStop);
        }
        #endregion

        #region Railing
        private void StartRailing(float yaw, float chargeTime)
        {
            float progress = RailingTuningProgress(chargeTime);
            dashDir = FMath.YawForward(yaw);
            dashSpeed = FMath.Lerp(RailingMinSpeed, RailingMaxSpeed, progress);
            dashLaunchChargeTime = chargeTime;
            dashTravelled = 0f;
            mega = false;
            state = State.Railing;
            vel = dashDir.Mul(dashSpeed);
            Event e = Raise(EventType.RailingStart);
            e.direction = dashDir.Copy();
            e.value = dashSpeed;
            e.strength = progress;
        }

        private void TickRailing(bool fistPressed)
        {
            // The mega boost is a second fist press during the dash, once per dash; it restarts
            // the dash's distance at the doubled speed.
            if (fistPressed && !mega)
            {
                mega = true;
                dashSpeed *= MegaBoostScale;
                dashTravelled = 0f;
                Raise(EventType.RailingMegaBoost).value = dashSpeed;
            }
            vel = dashDir.Mul(dashSpeed);
            if (WallHit())
            {
                Vec3 n = new Vec3(env.contactNormal.x, env.contactNormal.y, 0f).Normalized();
                Vec3 reflected = dashDir.Sub(n.Mul(2f * dashDir.Dot(n)));
                reflected.z = 0f;
                reflected = reflected.Normalized();
                if (parryBuffered && sinceParryPress <= surfaceParryWindow)
                {
                    dashDir = reflected;
                    dashSpeed *= RailingReverseScale;
                    dashTravelled = 0f;
                    vel = dashDir.Mul(dashSpeed);
                    Succeed(ParryKind.Ground, vel.Copy());
                    return;
                }
                Event e = Raise(EventType.RailingBounce);
                e.position = env.contactPoint.Copy();
                e.direction = reflected.Copy();
                e.value = dashSpeed;
                e.flag = mega;
                float speed = dashSpeed;
                EndMove();
                EnterRagdoll(RailingBounceLimp, false);
                vel = reflected.Mul(speed).Add(new Vec3(0f, 0f, speed * RailingBounceLift));
                lastLaunch = vel.Copy();
                return;
            }
            dashTravelled += dashSpeed * DT;
            if (dashTravelled < RailingDistance) return;
            EndMove();
            vel = dashDir.Mul(RunSpeed);
        }

        // A kill blows straight through; a survivor checks the dash for a moment.
        public void OnRailingHit(bool killed)
        {
            if (!killed) hitFreeze = Math.Max(hitFreeze, RailingHitFreeze);
        }
        #endregion

        #region Grab
        private void StartGrab(float yaw)
        {
            grabAirborne = !grounded;
            state = State.Grab;
            stateTimer = GrabReachTime;
            Vec3 forward = FMath.YawForward(yaw);
            vel = new Vec3(forward.x * GrabLungeSpeed, forward.y * GrabLungeSpeed, grabAirborne ? Math.Max(0f, vel.z) : 0f);
            Raise(EventType.GrabStart).direction = forward;
        }

        private void TickGrab()
        {
            if (!grounded) Fall();
            BlockWalls();
            stateTimer -= DT;
            if (stateTimer > 0f) return;
            state = State.Move;
            grabCooldown = GrabCooldownTime;
            Raise(EventType.GrabMiss);
        }

        public void OnGrabCaught()
        {
            if (state != State.Grab) return;
            state = State.Hold;
            vel = new Vec3(vel.x * 0.3f, vel.y * 0.3f, vel.z);
        }

        // The held enemy is gone; a piledriver still lands (its shockwave needs no one held).
        public void OnGrabBroken()
        {
            if (state != State.Hold) return;
            state = State.Move;
            grabCooldown = GrabCooldownTime;
        }

        // Letting go of grab throws along the aim; a fist press while holding starts the
        // piledriver, raised as a GrabThrow with flag (not thrown, the enemy stays held).
        private void TickHold(Input input, bool fistPressed)
        {
            if (!input.grabbing)
            {
                Vec3 aim = FMath.AimDirection(input.yaw, input.pitch);
                aim.z += ThrowLift;
                Event e = Raise(EventType.GrabThrow);
                e.direction = aim.Normalized();
                e.value = ThrowSpeed;
                state = State.Move;
                grabCooldown = GrabCooldownTime;
                instantCharge = true;
                return;
            }
            if (fistPressed)
            {
                Event e = Raise(EventType.GrabThrow);
                e.direction = new Vec3(0f, 0f, -1f);
                e.flag = true;
                state = State.Piledriver;
                pileRising = grounded;
                if (pileRising) vel = new Vec3(0f, 0f, PiledriverJump);
                else Slam();
                grounded = false;
                return;
            }
            Walk(input, HoldWalkSpeed);
            BlockWalls();
        }

        private void Slam()
        {
            pileRising = false;
            pileStartZ = env.position.z;
            vel = new Vec3(0f, 0f, -PiledriverSlamSpeed);
        }

        private void TickPiledriver()
        {
            if (pileRising)
            {
                Fall();
                BlockWalls();
                if (vel.z <= 0f) Slam();
                return;
            }
            vel = new Vec3(0f, 0f, -PiledriverSlamSpeed);
            // Landed only on the floor itself: the cast's early contact would stop him above it.
            if (!env.groundSupport) return;
            Event e = Raise(EventType.PiledriverImpact);
            e.position = FloorSpot();
            e.value = FMath.Clamp01((pileStartZ - BodyCentreHeight - e.position.z) / PiledriverFullDrop);
            state = State.Move;
            vel = new Vec3();
            grabCooldown = GrabCooldownTime;
            hitFreeze = ImpactFreeze;
        }
        #endregion
    }
}
