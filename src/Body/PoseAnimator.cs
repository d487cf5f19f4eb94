using System;
using BeltaLin.Core;
using UnityEngine;

namespace BeltaLin.Body
{
    /// <summary>
    /// Turns the Sim's state into John's pose: a target posture for the move he is in, eased toward
    /// each frame, with the punch, flash and impact-frame triggers laid over it. A limp body falls on
    /// its own against the floor and wall it is given.
    /// </summary>
    internal sealed class PoseAnimator
    {
        // The gravity FisterPlayer hands the Sim, so the limp body falls as the player does.
        const float Gravity = -9.82f;
        // Body centre over the floor when lying: the pelvis pivot is then 0.3 up, half a torso.
        const float LyingCentre = 0.1f;
        // How far the drawn limp body may stray from the ragdolled player before it is dragged along.
        const float Leash = 1f;

        Pose target = new Pose(), eased = new Pose(), shown = new Pose();
        float rate, want, shake;
        float heading;
        bool headed;
        float stride;
        float punchT, punchDur, punchStrength, punchPitch;
        int punchArm;
        float flashT, glowT, freezeT;
        bool limp;
        Vec3 lp, lv;
        float tumble, tumbleW, limpYaw;

        internal void Reset()
        {
            target = new Pose(); eased = new Pose(); shown = new Pose();
            headed = limp = false;
            stride = punchT = punchDur = flashT = glowT = freezeT = 0f;
        }

        internal void TriggerDamageFlash() { flashT = 1f; }
        internal void TriggerChargeReady() { glowT = 1f; }
        internal void TriggerImpactFrame(float seconds) { freezeT = Mathf.Max(freezeT, seconds); }

        /// <summary>
        /// Light punches jab with the left; charged ones come from the right, which the charge drew
        /// back. A full punch stays out longer: 0.16 s for a tap, 0.3 s at full charge.
        /// </summary>
        internal void TriggerPunch(float strength, float pitch)
        {
            punchStrength = Mathf.Clamp01(strength);
            punchPitch = pitch;
            punchArm = punchStrength < 0.35f ? Pose.ArmL : Pose.ArmR;
            punchDur = 0.16f + 0.14f * punchStrength;
            punchT = 0f;
        }

        internal Pose Update(Sim sim, PoseInput input)
        {
            float dt = input.dt;
            flashT = Mathf.Max(0f, flashT - dt * 4f);
            glowT = Mathf.Max(0f, glowT - dt * 3f);
            if (!headed) { heading = input.yaw; headed = true; }
            // An impact frame, or the Sim's own hit freeze, holds the posture still. Only the tints
            // fade, and the body keeps its world heading while the view turns.
            if (freezeT > 0f || sim.HitFreezeTimer() > 0f)
            {
                freezeT -= dt;
                Finish(input);
                return shown;
            }
            Target(sim, input);
            heading = FMath.WrapAngle(heading + FMath.WrapAngle(want - heading) * (1f - Mathf.Exp(-18f * dt)));
            float a = 1f - Mathf.Exp(-rate * dt);
            for (int i = 0; i < Pose.Count; i++)
            {
                eased.rot[i] = Vector3.Lerp(eased.rot[i], target.rot[i], a);
                eased.offset[i] = Vector3.Lerp(eased.offset[i], target.offset[i], a);
            }
            eased.root = Vector3.Lerp(eased.root, target.root, a);
            // The tumble is a motion of its own, so it is not eased.
            if (limp) eased.rot[Pose.Pelvis] = target.rot[Pose.Pelvis];
            shown.CopyFrom(eased);
            shown.centre = limp ? lp : null;
            // A tremble is laid on after the easing, which would smooth it away.
            float t = input.time;
            shown.root += new Vector3(Mathf.Sin(t * 71f), Mathf.Sin(t * 53f), Mathf.Sin(t * 61f)) * shake;
            Punch(dt);
            Finish(input);
            return shown;
        }

        void Finish(PoseInput input)
        {
            shown.flash = flashT;
            shown.glow = glowT;
            shown.turn = FMath.WrapAngle(heading - input.yaw);
        }

        void R(int part, float x, float y, float z) { target.rot[part] = new Vector3(x, y, z); }

        // Sim yaw 0 faces +y and turns toward +x.
        void Face(Vec3 d) { if (FMath.Hypot(d.x, d.y) > 0.01f) want = FMath.Atan2(d.x, d.y); }

        void Target(Sim sim, PoseInput input)
        {
            Pose p = target;
            Array.Clear(p.rot, 0, Pose.Count);
            Array.Clear(p.offset, 0, Pose.Count);
            p.root = Vector3.zero;
            rate = 12f;
            shake = 0f;
            want = input.yaw;
            if (input.forceRagdoll || sim.IsLimp() || sim.IsHardKnockdown()) { Limp(input); return; }
            limp = false;
            // the head follows the aim
            R(Pose.Head, -0.5f * Mathf.Clamp(input.pitch * Mathf.Rad2Deg, -60f, 60f), 0f, 0f);
            if (sim.IsPiledriving())
            {
                // headfirst, the caught enemy held below him into the floor
                R(Pose.Pelvis, 165f, 0f, 0f); R(Pose.ArmR, -170f, 0f, -10f); R(Pose.ArmL, -170f, 0f, 10f);
                p.root.y = 1.2f; rate = 20f;
            }
            else if (sim.IsRocketPunchDiving())
            {
                // fists first toward the floor
                R(Pose.Pelvis, 150f, 0f, 0f); R(Pose.ArmR, -175f, 0f, -8f); R(Pose.ArmL, -175f, 0f, 8f);
                R(Pose.LegR, 8f, 0f, 4f); R(Pose.LegL, 8f, 0f, -4f);
                p.root.y = 1f; rate = 20f;
                shake = 0.02f;
            }
            else if (sim.IsRocketPunchAscending())
            {
                // a corkscrew uppercut: the right fist straight up and the body spinning under it
                R(Pose.ArmR, -180f, 0f, -5f); R(Pose.ArmL, 10f, 0f, -20f);
                R(Pose.LegR, -35f, 0f, 0f); R(Pose.LegL, 12f, 0f, 0f);
                heading += 14f * input.dt; want = heading; rate = 20f;
            }
            else if (sim.IsAirKickDashing())
            {
                Vec3 d = sim.AirKickDirection();
                Face(d);
                // the right leg out along the dash, tipped with its climb, the rest leaning back
                R(Pose.Pelvis, -FMath.Atan2(d.z, FMath.Hypot(d.x, d.y)) * Mathf.Rad2Deg, 0f, 0f);
                R(Pose.Torso, -30f, 0f, 0f); R(Pose.LegR, -90f, 0f, 0f); R(Pose.LegL, 45f, 0f, 0f);
                R(Pose.ArmR, 35f, 0f, 30f); R(Pose.ArmL, 35f, 0f, -30f);
                rate = 25f;
            }
            else if (sim.IsOverchargeDashing() || sim.IsCriticalDashing())
            {
                // flat out along the dash, the right fist leading
                Face(sim.IsOverchargeDashing() ? sim.OverchargeDashDirection() : input.velocity);
                R(Pose.Pelvis, 80f, 0f, 0f); R(Pose.ArmR, -180f, 0f, 0f); R(Pose.ArmL, 0f, 0f, -8f);
                R(Pose.LegR, 4f, 0f, 3f); R(Pose.LegL, 10f, 0f, -3f);
                p.root.y = -0.4f; rate = 25f;
                if (sim.IsOverchargeDashMegaBoosted()) shake = 0.06f;
            }
            else
            {
                // the legs walk or tuck whatever the arms do
                Locomotion(sim, input);
                if (sim.IsHoldingGrabbed())
                {
                    // the caught enemy held up in front
                    R(Pose.ArmR, -130f, 0f, -12f); R(Pose.ArmL, -130f, 0f, 12f);
                    p.rot[Pose.Torso] += new Vector3(-12f, 0f, 0f);
                }
                else if (sim.IsGrabbing())
                {
                    // lunging, both hands reaching
                    R(Pose.ArmR, -88f, 0f, -6f); R(Pose.ArmL, -88f, 0f, 6f);
                    p.rot[Pose.Torso] += new Vector3(20f, 0f, 0f);
                    p.root.z = 0.25f; rate = 20f;
                }
                else if (sim.IsParrying())
                {
                    // forearms crossed in front
                    R(Pose.ArmR, -95f, 0f, -40f); R(Pose.ArmL, -95f, 0f, 40f);
                    p.rot[Pose.Torso] += new Vector3(-6f, 0f, 0f);
                    rate = 25f;
                }
                else if (sim.IsOverchargeDashCharging() || sim.Charge() > 0f) Charge(sim);
            }
        }

        void Locomotion(Sim sim, PoseInput input)
        {
            Pose p = target;
            Vec3 v = input.velocity;
            float sin = Mathf.Sin(heading), cos = Mathf.Cos(heading);
            // the velocity in his own frame: forward along the heading, side to his right
            float fwd = v.x * sin + v.y * cos, side = v.x * cos - v.y * sin;
            float speed = FMath.Hypot(fwd, side);
            if (!sim.IsGrounded())
            {
                // tucked in the air; falling, he throws his arms up
                float fall = Mathf.Clamp01(-v.z / 15f);
                R(Pose.LegR, -55f, 0f, 6f); R(Pose.LegL, 15f, 0f, -6f);
                R(Pose.ArmR, -40f - 60f * fall, 0f, 35f); R(Pose.ArmL, -40f - 60f * fall, 0f, -35f);
                R(Pose.Torso, 5f, 0f, 0f);
                return;
            }
            // The stride quickens and widens with speed; standing still it settles into a breathing
            // guard. The legs swing along the way he moves, the arms against the legs.
            float amt = Mathf.Clamp01(speed / 8f);
            stride += input.dt * (4f + 0.5f * speed);
            float s = Mathf.Sin(stride) * 40f * amt;
            float f = speed > 0.01f ? fwd / speed : 1f, r = speed > 0.01f ? side / speed : 0f;
            R(Pose.LegR, -s * f, 0f, 0.5f * s * r); R(Pose.LegL, s * f, 0f, -0.5f * s * r);
            R(Pose.ArmR, -55f + 0.5f * s * f, 0f, -12f); R(Pose.ArmL, -65f - 0.5f * s * f, 0f, 12f);
            float breathe = Mathf.Sin(input.time * 2.2f);
            p.root.y = 0.02f * breathe - 0.07f * Mathf.Abs(Mathf.Sin(stride)) * amt;
            // he leans into a run, up to 25 degrees, and back when backing off
            R(Pose.Torso, 3f + breathe + Mathf.Clamp(fwd * 1.2f, -10f, 25f), 0f, 0f);
        }

        void Charge(Sim sim)
        {
            Pose p = target;
            bool railing = sim.IsOverchargeDashCharging();
            float c = railing ? 1f : sim.Charge();
            // the right fist drawn back and the torso wound away from it; the railing charge sits lower
            R(Pose.ArmR, 40f + 35f * c, 0f, 15f); R(Pose.ArmL, -80f, 0f, 20f);
            p.rot[Pose.Torso] += new Vector3(8f * c, 30f * c, 0f);
            p.root.y -= (railing ? 0.3f : 0.15f) * c;
            // a full charge trembles, harder as the railing charge nears its 10 s
            if (c >= 1f) shake = 0.012f + (railing ? 0.05f * Sim.RailingTuningProgress(sim.ChargeTime()) : 0f);
        }

        void Limp(PoseInput input)
        {
            float dt = input.dt;
            if (!limp)
            {
                limp = true;
                lp = input.position.Copy();
                lv = input.velocity.Copy();
                limpYaw = heading;
                // knocked backwards he goes over onto his back, forwards onto his front
                float fwd = lv.x * Mathf.Sin(heading) + lv.y * Mathf.Cos(heading);
                tumble = eased.rot[Pose.Pelvis].x;
                tumbleW = Mathf.Abs(fwd) > 1f ? Mathf.Clamp(fwd * 30f, -400f, 400f) : -40f;
            }
            lv.z += Gravity * dt;
            lp.AddLocal(lv.Mul(dt));
            if (!input.forceRagdoll)
            {
                // The Sim still carries the ragdolled player, so the body is dragged along when it
                // strays past the leash. Dead, the player leads no more and the body falls freely.
                Vec3 d = input.position.Sub(lp);
                float len = d.Length();
                if (len > Leash) { lp.AddLocal(d.Mul(1f - Leash / len)); lv = input.velocity.Copy(); }
            }
            bool floor = input.hasGround && lp.z <= input.groundZ + LyingCentre;
            if (floor)
            {
                // a small bounce, then he slides to a stop
                lp.z = input.groundZ + LyingCentre;
                if (lv.z < 0f) lv.z *= -0.2f;
                float k = Mathf.Exp(-5f * dt);
                lv.x *= k; lv.y *= k;
            }
            if (input.hasWall)
            {
                // kept out of the wall, with only the velocity along it
                float gap = lp.Sub(input.wallPoint).Dot(input.wallNormal);
                if (gap < 0.45f)
                {
                    lp.AddLocal(input.wallNormal.Mul(0.45f - gap));
                    float into = lv.Dot(input.wallNormal);
                    if (into < 0f) lv = lv.Sub(input.wallNormal.Mul(into * 1.3f));
                    tumbleW *= 0.5f;
                }
            }
            if (floor)
            {
                // gravity topples him flat onto whichever side he leans toward
                float flat = tumble >= 0f ? 90f : -90f, before = flat - tumble;
                tumbleW += (before >= 0f ? 900f : -900f) * dt;
                tumble += tumbleW * dt;
                if ((flat - tumble) * before <= 0f) { tumble = flat; tumbleW = 0f; }
            }
            else tumble = Mathf.Repeat(tumble + tumbleW * dt + 180f, 360f) - 180f;
            // limbs thrown wide, flailing while airborne
            float flop = floor ? 0f : 15f * Mathf.Sin(input.time * 9f);
            R(Pose.Pelvis, tumble, 0f, 0f); R(Pose.Head, 15f, 0f, 0f);
            R(Pose.ArmR, -20f + flop, 0f, 70f); R(Pose.ArmL, -20f - flop, 0f, -70f);
            R(Pose.LegR, -10f - flop, 0f, 12f); R(Pose.LegL, 5f + flop, 0f, -10f);
            want = limpYaw; rate = 10f;
        }

        void Punch(float dt)
        {
            if (punchT >= punchDur) return;
            punchT += dt;
            float k = Mathf.Clamp01(punchT / punchDur);
            // out over the first 30%, held, and back over the second half
            float e = k < 0.3f ? FMath.Smoothstep01(k / 0.3f) : 1f - FMath.Smoothstep01((k - 0.5f) / 0.5f);
            float side = punchArm == Pose.ArmR ? 1f : -1f;
            // straight along the aim: -90 is level and looking up raises it; the shoulder drives
            // forward and the torso turns into the punch
            var aim = new Vector3(-90f - Mathf.Clamp(punchPitch * Mathf.Rad2Deg, -70f, 80f), 0f, -8f * side);
            shown.rot[punchArm] = Vector3.Lerp(shown.rot[punchArm], aim, e);
            shown.offset[punchArm] += new Vector3(0f, 0f, (0.15f + 0.25f * punchStrength) * e);
            shown.rot[Pose.Torso] += new Vector3(0f, -25f * side * e, 0f);
        }
    }
}
