/*
 * Checks the Sim's rules without a game: each test changes the Input and SimEnvironment fields and
 * calls Tick, one call being a sixtieth of a second, so 60 ticks make a second and 30 make half.
 * Run clears the Sim's event list before ticking, so each result holds only the events of those
 * ticks. Some tests also call the Sim's hooks directly (MarkParrySuccessful, OnHitByAttack,
 * ResolveDiveImpact, OnGrabCaught) the way the game side would, then read state back through its
 * queries. In these tests z is vertical: the floor's contact normal is (0, 0, 1), and a wall in
 * front has normal (0, -1, 0).
 */
using System.Collections.Generic;
using System.Linq;
using BeltaLin.Core;
using Xunit;

namespace BeltaLin.Tests
{
    // The Sim's rules, driven directly with Core.Input and SimEnvironment values at 60 ticks a second.
    public class SimRuleTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test starts with a
        /// fresh Sim, Input and grounded environment.
        /// </summary>
        readonly Sim sim = new Sim();
        readonly Input input = new Input();
        readonly SimEnvironment env = new SimEnvironment { groundSupport = true };

        // Ticks n times and returns what those ticks raised.
        List<Event> Run(int n)
        {
            sim.Events().Clear();
            for (int i = 0; i < n; i++) sim.Tick(input, env);
            // ToList copies the events, so the next Run's Clear does not empty a list already
            // returned.
            return sim.Events().ToList();
        }

        static int Count(List<Event> ev, EventType t) { return ev.Count(e => e.type == t); }

        void Airborne()
        {
            env.groundSupport = false;
            // Ten units of clearance keep the floor out of reach, which is why a low-pitched
            // charged release in the air gives no hop.
            env.groundClearance = 10f;
        }

        // Holds the fist for the given ticks, then releases it at the pitch; the release tick's events.
        List<Event> ChargeAndRelease(int ticks, float pitch)
        {
            input.pitch = pitch;
            input.charging = true;
            Run(ticks);
            input.charging = false;
            return Run(1);
        }

        [Fact]
        public void ChargeReadyComesOnceAtOneSecondAndAFirstTickAdoptsTheTapCount()
        {
            // The first tick takes 4 as its baseline instead of counting it as four taps, so no
            // punch is thrown.
            input.tapPunchSeq = 4;
            Assert.Equal(0, Count(Run(1), EventType.PunchThrown));
            input.charging = true;
            // After 59 charging ticks the charge is 59/60 ≈ 0.983, still below full, so
            // ChargeReady has not fired.
            Assert.Equal(0, Count(Run(59), EventType.ChargeReady));
            Assert.InRange(sim.Charge(), 0.98f, 0.99f);
            // The event comes once when the charge reaches 1 and not again while it is held there.
            Assert.Equal(1, Count(Run(120), EventType.ChargeReady));
            Assert.Equal(1f, sim.Charge());
            // A tap that lands with the release is one jab at the floor strength, not a charged punch too.
            input.charging = false;
            Run(1);
            input.charging = true;
            Run(5);
            input.charging = false;
            input.tapPunchSeq++;
            List<Event> ev = Run(1);
            // The charge reset on release, so five ticks of holding (0.08 s) end as a tap jab
            // whose strength is the 0.1 floor. The tap arriving in the same tick adds no second
            // punch.
            Event jab = Assert.Single(ev, e => e.type == EventType.PunchThrown);
            Assert.Equal(Event.PUNCH_TAP, jab.kind);
            Assert.Equal(0.1f, jab.strength);
            Assert.Equal(0f, sim.Charge());
        }

        // What a release becomes, by charge time (ticks), pitch, footing and railing intent.
        [Theory]
        [InlineData(30, 0f, false, false, "PunchThrown:0", false)]
        [InlineData(29, 0.6f, false, false, "PunchThrown:0^", false)]      // a light uppercut, no rocket
        [InlineData(31, 0.6f, false, false, "PunchThrown:3^", true)]       // rocket from half charge, ascending after the wind-up
        [InlineData(30, -1.2f, false, false, "PunchThrown:0,GroundPunchHop", false)]
        [InlineData(31, -1.5f, true, false, "DiveStart", true)]
        [InlineData(29, -1.5f, true, false, "PunchThrown:0", false)]
        [InlineData(61, 0f, true, false, "AirKickStart", true)]
        [InlineData(59, 0f, true, false, "PunchThrown:0", false)]
        [InlineData(61, -1.2f, true, false, "AirKickStart", true)]         // the floor is out of reach: no hop
        [InlineData(421, 0f, true, false, "PunchThrown:2*", true)]         // 7 s in the air is the critical fist, not a kick
        [InlineData(421, 0.6f, false, false, "PunchThrown:3^*", true)]     // 7 s looking up is the critical rocket punch
        [InlineData(415, 0f, false, false, "PunchThrown:0", false)]
        [InlineData(61, 0f, false, true, "RailingStart", true)]
        [InlineData(50, 0f, false, true, "PunchThrown:0", false)]
        public void ReleaseChoosesTheMove(int ticks, float pitch, bool air, bool railing, string expected, bool invulnerable)
        {
            if (air) Airborne();
            input.railingChargeIntent = railing;
            List<Event> ev = ChargeAndRelease(ticks, pitch);
            // Each event is written as its type; a PunchThrown adds ":" and its kind, then "^" for
            // flag and "*" for critical. SlideStop events are left out, so the string shows only
            // the chosen move. For example, 31 ticks at pitch 0.6 is just over half a second
            // looking up, which gives "PunchThrown:3^".
            Assert.Equal(expected, string.Join(",", ev.Where(e => e.type != EventType.SlideStop)
                .Select(e => e.type + (e.type == EventType.PunchThrown ? ":" + e.kind + (e.flag ? "^" : "") + (e.critical ? "*" : "") : ""))));
            // Invulnerability is checked seven ticks after the release, so the moves expected to
            // give it still have it at that point.
            Run(7);
            Assert.Equal(invulnerable, sim.IsInvulnerable());
        }

        [Fact]
        public void AWallPunchRecoilsBackFlatButAFloorPunchOnlyHops()
        {
            ChargeAndRelease(30, 0.3f);
            // The recoil pushes back along -y with no vertical part and starts a 0.05 s hit
            // freeze.
            sim.ApplyWallPunchRecoil(0.5f);
            Assert.Equal(-6f, sim.Velocity().y, 3);
            Assert.Equal(0f, sim.Velocity().z);
            Assert.Equal(0.05f, sim.HitFreezeTimer());
            Run(5);
            ChargeAndRelease(30, -1.2f);
            Vec3 hop = sim.Velocity();
            // After a floor punch the hop's velocity is left alone and no hit freeze starts.
            sim.ApplyWallPunchRecoil(1f);
            Assert.Equal(hop.y, sim.Velocity().y);
            Assert.True(sim.HitFreezeTimer() <= 0f);
        }

        [Fact]
        public void PlainChargeSelfDestructsAtTenSecondsButARailingChargeWaits()
        {
            input.charging = true;
            // 505 ticks is about 8.4 s, before any warning. The next 100 ticks pass 10 s (600
            // ticks), and the warning and the explosion both come, with the charge reset to 0.
            List<Event> ev = Run(505);
            Assert.Equal(0, Count(ev, EventType.OverchargeWarning));
            ev = Run(100);
            Assert.Equal(1, Count(ev, EventType.OverchargeWarning));
            Assert.Equal(1, Count(ev, EventType.OverchargeExplode));
            Assert.Equal(0f, sim.Charge());

            input.charging = false;
            Run(1);
            input.railingChargeIntent = true;
            input.charging = true;
            // With railing intent, 700 ticks (about 11.7 s) bring no overcharge events, and the
            // Sim reports an overcharge dash charging instead.
            ev = Run(700);
            Assert.Equal(0, Count(ev, EventType.OverchargeWarning) + Count(ev, EventType.OverchargeExplode));
            Assert.True(sim.IsOverchargeDashCharging());
            input.charging = false;
            Event start = Run(1).Single(e => e.type == EventType.RailingStart);
            Assert.Equal(1f, start.strength);
            // A full railing charge starts at strength 1 and a speed value of 198.
            Assert.Equal(198f, start.value, 2);
            // A second press is the mega boost, once a dash.
            input.charging = true;
            // The mega boost value, 396, is double the 198 start value.
            Assert.Equal(396f, Run(1).Single(e => e.type == EventType.RailingMegaBoost).value, 2);
            input.charging = false;
            Run(1);
            input.charging = true;
            // A further press in the same dash raises no second boost; the Sim stays marked as
            // mega-boosted.
            Assert.Equal(0, Count(Run(1), EventType.RailingMegaBoost));
            Assert.True(sim.IsOverchargeDashMegaBoosted());
        }

        [Fact]
        public void RailingTuningProgressRunsFromOneToTenSecondsClamped()
        {
            // The asserted values fit clamp((t - 1) / 9, 0, 1). For example, 5.5 s gives 4.5 / 9 =
            // 0.5; 14 s is clamped to 1 and 0.5 s to 0.
            Assert.Equal(0f, Sim.RailingTuningProgress(0.5f));
            Assert.Equal(0f, Sim.RailingTuningProgress(1f));
            Assert.Equal(0.5f, Sim.RailingTuningProgress(5.5f), 5);
            Assert.Equal(1f, Sim.RailingTuningProgress(10f));
            Assert.Equal(1f, Sim.RailingTuningProgress(14f));
        }

        [Fact]
        public void ParryHasWindowEndlagAndCooldownAndOnlyTheParryJumpLaunches()
        {
            input.parrying = true;
            // The parry is still active after 14 ticks and ends with ParryEndlag within the next
            // three.
            Assert.Equal(1, Count(Run(1), EventType.ParryStart));
            Run(13);
            Assert.True(sim.IsParrying());
            Assert.Equal(1, Count(Run(3), EventType.ParryEndlag));
            Assert.False(sim.IsParrying());
            input.parrying = false;
            Run(1);
            input.parrying = true;
            Assert.Equal(0, Count(Run(1), EventType.ParryStart));       // in the endlag
            input.parrying = false;
            // After 15 released ticks the endlag is over, and a new press starts a parry.
            Run(15);
            input.parrying = true;
            Assert.Equal(1, Count(Run(1), EventType.ParryStart));

            sim.Events().Clear();
            // No Run follows the clear, so both successes below collect in the same event list.
            sim.MarkParrySuccessful(ParryKind.Projectile);
            Assert.Equal(0f, sim.Velocity().z);
            // A projectile parry gives no launch, so scaling does nothing. It also leaves no
            // cooldown, and grants invulnerability and an instant charge.
            sim.ScaleLaunch(3f);
            Assert.Equal(0f, sim.Velocity().z);
            Assert.Equal(0f, sim.ParryCooldown());
            Assert.True(sim.IsInvulnerable() && sim.InstantChargeReady() && !sim.IsParrying());

            sim.MarkParrySuccessful(ParryKind.Aerial);
            // The aerial parry jump launches upward at 22. ScaleLaunch multiplies that (0.5 gives
            // 11), starts a 3 s cooldown and raises one Flip.
            Assert.Equal(22f, sim.Velocity().z);
            sim.ScaleLaunch(0.5f);
            Assert.Equal(11f, sim.Velocity().z, 4);
            Assert.Equal(3f, sim.ParryCooldown());
            Assert.Equal(new[] { ParryKind.Projectile, ParryKind.Aerial }, sim.Events().Where(e => e.type == EventType.ParrySuccess).Select(e => e.kind));
            Assert.Equal(1, Count(sim.Events(), EventType.Flip));
            input.parrying = false;
            Run(1);
            input.parrying = true;
            Assert.Equal(0, Count(Run(1), EventType.ParryStart));       // the parry jump's cooldown
        }

        // A parry pressed before a wall (ticks > 0) or after touching it (ticks < 0); -1 expects no rebound.
        [Theory]
        [InlineData(false, 6, 0f, ParryKind.Ground)]
        [InlineData(false, 12, 0f, -1)]
        [InlineData(true, 12, 0f, ParryKind.Wall)]       // ragdolled, the early window is 0.25 s
        [InlineData(false, -3, 0.1f, ParryKind.Ground)]
        [InlineData(false, -9, 0.1f, -1)]
        public void SurfaceParryRebounds(bool limp, int ticks, float late, int kind)
        {
            Airborne();
            // parryLateWindow is how long after touching a surface a press still counts, given in
            // seconds: 0.1 s is 6 ticks.
            sim.parryLateWindow = late;
            // Ragdolling first widens the early window, per the row comment.
            if (limp) sim.EnterRagdoll(5f, false);
            // Moving at 20 along +y toward a wall whose normal is (0, -1, 0), so a rebound shows
            // up as y turning below -17.
            sim.SetVelocity(new Vec3(0f, 20f, 0f));
            var ev = new List<Event>();
            void Wall(bool on)
            {
                env.contact = on;
                env.contactNormal = new Vec3(0f, on ? -1f : 0f, 0f);
            }
            // Positive ticks: the parry is held before the touch. 6 ticks (0.1 s) counts, but 12
            // (0.2 s) counts only when ragdolled.
            if (ticks > 0)
            {
                input.parrying = true;
                Run(ticks);
                Wall(true);
                ev = Run(1);
            }
            else
            {
                // Negative ticks: one touch tick, then -ticks - 1 ticks away, and the press comes
                // on the next tick. -3 (0.05 s after touching) is inside the 0.1 s late window; -9
                // (0.15 s) is not.
                Wall(true);
                Run(1);
                Wall(false);
                Run(-ticks - 1);
                input.parrying = true;
                ev = Run(1);
            }
            Event success = ev.SingleOrDefault(e => e.type == EventType.ParrySuccess);
            // -1 means that no ParrySuccess is expected.
            Assert.Equal(kind, success?.kind ?? -1);
            if (kind < 0) return;
            // A rebound reverses into the wall's normal, adds upward speed and ends any ragdoll.
            Assert.True(sim.Velocity().y < -17f && sim.Velocity().z > 0f && !sim.IsLimp());
        }

        [Fact]
        public void HitsRagdollBySeverityAndARagdollHurtsOnlyAboveSixteen()
        {
            // A 0.4 hit only pushes, with no ragdoll. A 0.7 hit ragdolls without a hard knockdown,
            // and the single Ragdoll event counts both hits.
            sim.OnHitByAttack(0.4f, new Vec3(1f, 0f, 0f));
            Assert.False(sim.IsLimp());
            Assert.Equal(1f, sim.Velocity().x);
            sim.OnHitByAttack(0.7f, new Vec3(2f, 0f, 1f));
            Assert.True(sim.IsLimp() && !sim.IsHardKnockdown());
            Assert.Equal(6f, sim.Velocity().x);
            Assert.Equal(8f, sim.Velocity().z);
            Assert.Equal(1, Count(sim.Events(), EventType.Ragdoll));

            Airborne();
            // The cast's contact ahead stands from the tick before the landing: the floor itself bounces him.
            env.contact = true;
            env.contactNormal = new Vec3(0f, 0f, 1f);
            // Each pass spends one tick airborne, then lands falling at the given speed. 15.9
            // raises no impact; 20 raises one whose value is 6.
            foreach (float fall in new[] { 15.9f, 20f })
            {
                env.groundSupport = false;
                Run(1);
                env.groundSupport = true;
                sim.SetVelocity(new Vec3(0f, 0f, -fall));
                List<Event> ev = Run(1);
                Event impact = ev.SingleOrDefault(e => e.type == EventType.RagdollImpact);
                if (fall < 16f) Assert.Null(impact);
                else Assert.Equal(6f, impact.value, 3);
            }
            // After the 20 landing, vertical speed is positive: the floor bounced him back up.
            Assert.True(sim.Velocity().z > 5f);        // bounced off the floor
        }

        [Fact]
        public void DeadJohnStaysLimpUntilHeIsBack()
        {
            env.dead = true;
            Assert.Equal(1, Count(Run(1), EventType.Ragdoll));
            Assert.True(sim.IsHardKnockdown());
            // 600 ticks is ten seconds limp without recovering while the environment reports
            // death.
            Assert.Equal(0, Count(Run(600), EventType.Recover));
            Assert.True(sim.IsLimp());
            env.dead = false;
            // The Sim recovers on the first tick after death ends, with invulnerability.
            Assert.Equal(1, Count(Run(1), EventType.Recover));
            Assert.True(!sim.IsLimp() && sim.IsInvulnerable());
        }

        [Theory]
        [InlineData(true, false, true)]
        [InlineData(false, false, false)]
        [InlineData(true, true, false)]
        public void ADiveThatHitsNobodyKnocksDownOnlyWithWhiffKnockdowns(bool setting, bool hitAnyone, bool down)
        {
            Airborne();
            sim.whiffKnockdowns = setting;
            // 40 ticks is two thirds of a second, enough for a dive from an airborne release at
            // pitch -1.5.
            Assert.Equal(1, Count(ChargeAndRelease(40, -1.5f), EventType.DiveStart));
            // The cast's contact ahead is not the floor yet: he lands only on the floor itself.
            env.contact = true;
            env.contactNormal = new Vec3(0f, 0f, 1f);
            // Only groundSupport counts as landing; an upward contact normal alone does not.
            Assert.Equal(0, Count(Run(1), EventType.DiveImpact));
            env.groundSupport = true;
            Assert.Equal(1, Count(Run(1), EventType.DiveImpact));
            sim.Events().Clear();
            sim.ResolveDiveImpact(hitAnyone);
            // The knockdown and the 10 self-damage come only when whiffKnockdowns is on and the
            // dive hit nobody.
            Assert.Equal(down, sim.IsHardKnockdown());
            Assert.Equal(down ? 10f : 0f, sim.Events().Where(e => e.type == EventType.SelfDamage).Sum(e => e.value));
        }

        [Fact]
        public void AirKickHomesOnlyAfterAFullLockAndHitsSofterWithDistance()
        {
            Airborne();
            sim.SetAirKickLockCandidate(true);
            // Losing the candidate resets lock progress to 0.
            sim.SetAirKickLockCandidate(false);
            Assert.Equal(0f, sim.AirKickLockProgress());
            input.charging = true;
            Run(61);
            // Thirteen consecutive candidate calls reach a full lock, so the kick starts with the
            // homing flag. Its impact scale starts at 1.5.
            for (int i = 0; i < 13; i++) sim.SetAirKickLockCandidate(true);
            Assert.Equal(1f, sim.AirKickLockProgress());
            input.charging = false;
            Assert.True(Run(1).Single(e => e.type == EventType.AirKickStart).flag);
            Assert.Equal(1.5f, sim.AirKickImpactScale());
            // A live target steers the kick; one not renewed does not.
            sim.SetAirKickHomingTarget(true, new Vec3(100f, 0f, 0f));
            Run(1);
            Assert.True(sim.AirKickDirection().x > 0.99f);
            // A target reported as not live leaves the direction pointing to +x.
            sim.SetAirKickHomingTarget(false, new Vec3(0f, 100f, 0f));
            Run(1);
            Assert.True(sim.AirKickDirection().x > 0.99f);
            float last = sim.AirKickImpactScale();
            List<Event> ev = new List<Event>();
            // The scale falls on every dash tick and ends near 0.5 at AirKickStop; the 100-tick
            // bound only stops the loop.
            for (int i = 0; i < 100 && sim.IsAirKickDashing(); i++)
            {
                ev.AddRange(Run(1));
                Assert.True(sim.AirKickImpactScale() < last);
                last = sim.AirKickImpactScale();
            }
            Assert.Equal(1, Count(ev, EventType.AirKickStop));
            Assert.InRange(last, 0.5f, 0.52f);

            // Half a lock does not home; into a wall the kick whiffs, and with whiffKnockdowns he goes down.
            sim.whiffKnockdowns = true;
            input.charging = true;
            Run(61);
            // Six calls are not a full lock, so the flag is false.
            for (int i = 0; i < 6; i++) sim.SetAirKickLockCandidate(true);
            input.charging = false;
            Assert.False(Run(1).Single(e => e.type == EventType.AirKickStart).flag);
            env.contact = true;
            // A wall ahead (normal (0, -1, 0)) without a target ends the kick as a whiff;
            // whiffKnockdowns turns that into a hard knockdown.
            env.contactNormal = new Vec3(0f, -1f, 0f);
            ev = Run(1);
            Assert.Equal(1, Count(ev, EventType.AirKickWhiff));
            Assert.True(sim.IsHardKnockdown());
        }

        [Fact]
        public void GrabMissesAfterItsReachOrHoldsThenThrowsOrPiledrives()
        {
            input.grabbing = true;
            Assert.Equal(1, Count(Run(1), EventType.GrabStart));
            // The grab is still reaching after 19 ticks and misses within the next four, leaving
            // about a 2 s cooldown.
            Run(18);
            Assert.True(sim.IsGrabbing());
            Assert.Equal(1, Count(Run(4), EventType.GrabMiss));
            Assert.InRange(sim.GrabCooldown(), 1.9f, 2f);
            input.grabbing = false;
            Run(1);
            input.grabbing = true;
            Assert.Equal(0, Count(Run(1), EventType.GrabStart));      // cooling down

            input.grabbing = false;
            // 120 ticks (2 s) lets the cooldown run out, so the next press starts a grab.
            Run(120);
            input.grabbing = true;
            Run(1);
            sim.OnGrabCaught();
            Run(10);
            Assert.True(sim.IsHoldingGrabbed());
            input.grabbing = false;
            Event toss = Run(1).Single(e => e.type == EventType.GrabThrow);
            // Releasing the grab key while holding throws at 27, angled upward (z above 0.2), with
            // the flag false. It also readies an instant charge and restarts the cooldown.
            Assert.Equal(27f, toss.value);
            Assert.True(toss.direction.z > 0.2f && !toss.flag);
            Assert.True(sim.InstantChargeReady() && sim.GrabCooldown() > 1.9f);

            Run(120);
            input.grabbing = true;
            Run(1);
            sim.OnGrabCaught();
            input.charging = true;
            // Charging while holding turns the throw into a piledriver: flag true, with
            // invulnerability.
            Event pile = Run(1).Single(e => e.type == EventType.GrabThrow);
            Assert.True(pile.flag && sim.IsPiledriving() && sim.IsInvulnerable());
            // Up, then down: the floor ahead does not end the slam, the floor itself does.
            Airborne();
            env.contact = true;
            env.contactNormal = new Vec3(0f, 0f, 1f);
            // 120 ticks with only a contact ahead never end the slam; the tick with groundSupport
            // does.
            Assert.Equal(0, Count(Run(120), EventType.PiledriverImpact));
            env.groundSupport = true;
            Assert.Equal(1, Count(Run(1), EventType.PiledriverImpact));
        }
    }
}
